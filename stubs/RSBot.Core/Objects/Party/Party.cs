// Stands in for the host bot. There is no game server here: a request the game would answer
// goes to the stand-in's server side, and what needs no answer happens at once.
using RSBot.Core.Network;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Objects.Party;

/// <summary>The character's party.</summary>
public class Party
{
    /// <summary>
    /// Asked before the general party code answers an invitation: true leaves the answer to the
    /// plug-in that set it.
    /// </summary>
    public static Func<bool>? InvitesHandledElsewhere { get; set; }

    public List<PartyMember> Members { get; } = new();

    public PartyMember? Leader { get; set; }

    public PartySettings? Settings { get; set; }

    public bool IsInParty => Members.Count > 0;

    /// <summary>This character leads the party.</summary>
    public bool IsLeader => IsInParty && string.Equals(Leader?.Name, Game.Player?.Name, StringComparison.OrdinalIgnoreCase);

    public PartyMember? GetMemberByName(string name) =>
        Members.FirstOrDefault(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Invites a player into this party; the player joins once he accepts.</summary>
    public void Invite(uint uniqueId)
    {
        var packet = new Packet(0x7060);
        packet.WriteUInt(uniqueId);
        packet.WriteByte((Settings ?? new PartySettings()).GetPartyType());
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }

    public void Leave()
    {
        Members.Clear();
        Leader = null;
    }
}

/// <summary>A member of the party, with the position the party reports for him.</summary>
public class PartyMember
{
    public string Name { get; set; } = string.Empty;

    public Position Position { get; set; }

    /// <summary>The member's spawned character while he is in sight, otherwise null.</summary>
    public SpawnedPlayer? Player =>
        Components.SpawnManager.TryGetEntity<SpawnedPlayer>(
            p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase), out var player)
            ? player
            : null;
}

/// <summary>How a party shares: experience shared makes a party of 8, otherwise of 4.</summary>
public class PartySettings
{
    public PartySettings(bool experienceAutoShare = false, bool itemAutoShare = false, bool allowInvitation = false)
    {
        ExperienceAutoShare = experienceAutoShare;
        ItemAutoShare = itemAutoShare;
        AllowInvitation = allowInvitation;
    }

    public bool ExperienceAutoShare { get; }

    public bool ItemAutoShare { get; }

    /// <summary>Members may invite others too.</summary>
    public bool AllowInvitation { get; }

    public int MaxMember => ExperienceAutoShare ? 8 : 4;

    /// <summary>The party type a request carries: one bit per setting.</summary>
    public byte GetPartyType() =>
        (byte)((ExperienceAutoShare ? 1 : 0) | (ItemAutoShare ? 2 : 0) | (AllowInvitation ? 4 : 0));
}
