/*
 * Turns the English status messages into localized text. The patterns are tried in order and the
 * first match wins, with its captured groups passed as format arguments to the named resource. A
 * message that matches no pattern is returned unchanged. Every pattern is anchored at both ends,
 * so a message must match in full.
 */
using System.Text.RegularExpressions;
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.Services;

public static class BoiText
{
    // The messages come in English. The groups become the parameters of the translated resource.
    private static readonly (Regex Pattern, string Resource)[] Messages =
    {
        (new Regex(@"^entry request (\d+) sent$"), nameof(Res.BoiMsgEntryRequest)),
        (new Regex(@"^next entry request in (\d+) s$"), nameof(Res.BoiMsgEntryWait)),
        (new Regex(@"^party not complete: missing (.+), wrong (.+)$"), nameof(Res.BoiMsgPartyIncomplete)),
        (new Regex(@"^wrong party members: (.+)$"), nameof(Res.BoiMsgWrongMembers)),
        (new Regex(@"^the manager lists (\d+)/(\d+) characters$"), nameof(Res.BoiMsgPartyList)),
        (new Regex(@"^died in the battle: resurrecting$"), nameof(Res.BoiMsgDied)),
        (new Regex(@"^resurrected: fighting again$"), nameof(Res.BoiMsgResurrected)),
        (new Regex(@"^waiting for the invite of (.+)$"), nameof(Res.BoiMsgWaitInvite)),
        (new Regex(@"^waiting for (.+)$"), nameof(Res.BoiMsgWaitMembers)),
        (new Regex(@"^not at the chosen Arena Manager$"), nameof(Res.BoiMsgNotAtManager)),
        (new Regex(@"^the runs of today are used up$"), nameof(Res.BoiMsgUsedUp)),
        (new Regex(@"^the level does not fit the battle$"), nameof(Res.BoiMsgLevel)),
        (new Regex(@"^level (\d+) has no Battle of Infinity$"), nameof(Res.BoiMsgNoBracket)),
        (new Regex(@"^the party master enters first$"), nameof(Res.BoiMsgMasterFirst)),
        (new Regex(@"^not in a party$"), nameof(Res.BoiMsgNoParty)),
        (new Regex(@"^cannot enter again yet$"), nameof(Res.BoiMsgCooldown)),
        (new Regex(@"^the Arena Manager does not answer: going closer$"), nameof(Res.BoiMsgNoAnswer)),
        (new Regex(@"^(\d+)/(\d+) party members inside$"), nameof(Res.BoiMsgInside)),
        (new Regex(@"^(\S+) not found$"), nameof(Res.BoiMsgNpcMissing)),
        (new Regex(@"^the morph skills are unknown$"), nameof(Res.BoiMsgNoSkills)),
        (new Regex(@"^no Arena Manager town chosen in the manager$"), nameof(Res.BoiMsgNoTown)),
        (new Regex(@"^outside a town: using a return scroll$"), nameof(Res.BoiMsgScroll)),
        (new Regex(@"^walking to the Arena Manager at (.+)$"), nameof(Res.BoiMsgWalking)),
        (new Regex(@"^outside a town and no return scroll could be used$"), nameof(Res.BoiMsgNoScroll)),
        (new Regex(@"^the return scroll did not take the character to a town$"), nameof(Res.BoiMsgScrollFailed)),
        (new Regex(@"^the chosen town is another one and the navigation data .*$"),
            nameof(Res.BoiMsgNoNavigation)),
        (new Regex(@"^no way to the Arena Manager at (\S+) \((.+)\)$"), nameof(Res.BoiMsgNoWay)),
        (new Regex(@"^the Arena Manager at (\S+) was not reached$"), nameof(Res.BoiMsgNotReached)),
    };

    public static string Translate(string message)
    {
        foreach (var (pattern, resource) in Messages)
        {
            // A null message is matched as empty text. No pattern matches empty text, so null
            // comes back as null.
            var match = pattern.Match(message ?? string.Empty);
            if (match.Success)
            {
                // Group 0 is the whole match and is skipped. For example, "the manager lists 3/5
                // characters" gives the arguments "3" and "5" for BoiMsgPartyList, and patterns
                // without groups pass an empty array.
                var args = new object[match.Groups.Count - 1];
                for (var i = 1; i < match.Groups.Count; i++)
                {
                    args[i - 1] = match.Groups[i].Value;
                }

                return Loc.Format(resource, args);
            }
        }

        return message;
    }
}
