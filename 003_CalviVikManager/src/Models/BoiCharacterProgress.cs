/*
 * Holds one character's run tally: separate solo and party counts, each with exhausted and skipped
 * flags, plus counted entries and a note.
 */
namespace CalviVik.Manager.Models;

public class BoiCharacterProgress
{
    public int Solo { get; set; }
    public int Party { get; set; }
    public bool SoloExhausted { get; set; }
    public bool PartyExhausted { get; set; }
    public bool SoloSkipped { get; set; }
    public bool PartySkipped { get; set; }
    public List<string> CountedEntries { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}
