/*
 * Holds the output of a character import. Each ImportedCharacter carries the group, label, entry,
 * settings, passwords, game and a raw JSON object. ImportResult gathers the characters, the error
 * messages and the names that were ignored.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

public sealed class ImportedCharacter
{
    public string Group { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public CharacterEntry Entry { get; set; } = new();
    public ProfileSettings Settings { get; set; } = new();
    public string Password { get; set; } = string.Empty;
    public string SecondaryPassword { get; set; } = string.Empty;
    /// <summary>
    /// Starts as null despite its type, so it must be set before it is read.
    /// </summary>
    public JsonObject CalviVik { get; set; } = null!;
    public string Game { get; set; } = string.Empty;
}

public sealed class ImportResult
{
    public List<ImportedCharacter> Characters { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Sorted and matched case-insensitively, so "A" and "a" count once.
    /// </summary>
    public SortedSet<string> Ignored { get; } = new(StringComparer.OrdinalIgnoreCase);
}
