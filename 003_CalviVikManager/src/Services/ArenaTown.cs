/*
 * Holds a region number and three text fields for one town, and shows its Name wherever it is
 * listed.
 */
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.Services;

public sealed class ArenaTown
{
    public ushort Region { get; init; }

    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Point { get; init; } = string.Empty;

    public override string ToString() => Name;
}
