/*
 * Keys are the values GameInstallation.ClientType holds; GameInstallations.Check accepts an
 * installation only if its ClientType matches one of these keys, ignoring case.
 */
using System.Collections.Generic;

namespace RSBot.Core;

// The game types an installation can be, by key, with the text shown for each.
public static class GameTypeLabels
{
    public static readonly IReadOnlyList<KeyValuePair<string, string>> All =
    [
        new("Turkey", "Turkey - TRSRO"),
        new("Global", "Global - iSRO"),
        new("Rigid", "Rigid - iSRO 2015"),
        new("RuSro", "Russia - RuSro"),
        new("Taiwan", "Taiwan - Digeam"),
        new("Taiwan_Old", "Taiwan Old - TSRO 110"),
        new("Chinese", "Chinese - ICCGame"),
        new("Chinese_Old", "Chinese Old - cSRO"),
        new("Korean", "Korean - KSRO"),
        new("Japanese", "Japanese - JSRO"),
        new("Japanese_Old", "Japanese Old - JSRO_SL"),
        new("Thailand", "Thailand - Blackrogue"),
        new("Vietnam", "Vietnam - vSRO 188"),
        new("Vietnam193", "Vietnam - vSRO 193"),
        new("Vietnam274", "Vietnam - vSRO 274"),
        new("VTC_Game", "Vietnam - VTC Game")
    ];

    /// <summary>
    /// Matching is exact and case-sensitive. When no key matches, FirstOrDefault yields a default
    /// pair whose Value is null, so the name itself is returned: "global" comes back as "global",
    /// not "Global - iSRO".
    /// </summary>
    public static string Display(string name) =>
        All.FirstOrDefault(c => c.Key == name).Value ?? name;
}
