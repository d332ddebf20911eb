namespace CalviVik.Manager.Localization;

/// <summary>
/// Named texts of the bot's BOI messages: each member is the <see cref="Loc"/> text under its own
/// name, so code can name a key with nameof and have the compiler check it.
/// </summary>
public static class Res
{
    public static string BoiMsgEntryRequest => Loc.Get(nameof(BoiMsgEntryRequest));
    public static string BoiMsgEntryWait => Loc.Get(nameof(BoiMsgEntryWait));
    public static string BoiMsgPartyIncomplete => Loc.Get(nameof(BoiMsgPartyIncomplete));
    public static string BoiMsgWrongMembers => Loc.Get(nameof(BoiMsgWrongMembers));
    public static string BoiMsgPartyList => Loc.Get(nameof(BoiMsgPartyList));
    public static string BoiMsgDied => Loc.Get(nameof(BoiMsgDied));
    public static string BoiMsgResurrected => Loc.Get(nameof(BoiMsgResurrected));
    public static string BoiMsgWaitInvite => Loc.Get(nameof(BoiMsgWaitInvite));
    public static string BoiMsgWaitMembers => Loc.Get(nameof(BoiMsgWaitMembers));
    public static string BoiMsgNotAtManager => Loc.Get(nameof(BoiMsgNotAtManager));
    public static string BoiMsgUsedUp => Loc.Get(nameof(BoiMsgUsedUp));
    public static string BoiMsgLevel => Loc.Get(nameof(BoiMsgLevel));
    public static string BoiMsgNoBracket => Loc.Get(nameof(BoiMsgNoBracket));
    public static string BoiMsgMasterFirst => Loc.Get(nameof(BoiMsgMasterFirst));
    public static string BoiMsgNoParty => Loc.Get(nameof(BoiMsgNoParty));
    public static string BoiMsgCooldown => Loc.Get(nameof(BoiMsgCooldown));
    public static string BoiMsgNoAnswer => Loc.Get(nameof(BoiMsgNoAnswer));
    public static string BoiMsgInside => Loc.Get(nameof(BoiMsgInside));
    public static string BoiMsgNpcMissing => Loc.Get(nameof(BoiMsgNpcMissing));
    public static string BoiMsgNoSkills => Loc.Get(nameof(BoiMsgNoSkills));
    public static string BoiMsgNoTown => Loc.Get(nameof(BoiMsgNoTown));
    public static string BoiMsgScroll => Loc.Get(nameof(BoiMsgScroll));
    public static string BoiMsgWalking => Loc.Get(nameof(BoiMsgWalking));
    public static string BoiMsgNoScroll => Loc.Get(nameof(BoiMsgNoScroll));
    public static string BoiMsgScrollFailed => Loc.Get(nameof(BoiMsgScrollFailed));
    public static string BoiMsgNoNavigation => Loc.Get(nameof(BoiMsgNoNavigation));
    public static string BoiMsgNoWay => Loc.Get(nameof(BoiMsgNoWay));
    public static string BoiMsgNotReached => Loc.Get(nameof(BoiMsgNotReached));
}
