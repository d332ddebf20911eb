using System.Globalization;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Objects;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// Gate and floor scripts in the host's script format: one command a line, its name first and
/// its arguments after it, separated by blanks, e.g. "move 10930 4790 0" or "attackarea 30".
/// </summary>
internal static class HwtScript
{
    /// <summary>
    /// Reads the script file into its steps, skipping empty lines. Null with the reason in
    /// <c>failure</c> when no path is given, the file is missing or unreadable, or it holds no step.
    /// </summary>
    public static List<HwtStep>? Load(string path, out string? failure)
    {
        failure = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            failure = "no script file given";
            return null;
        }

        if (!File.Exists(path))
        {
            failure = $"script not found: {path}";
            return null;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failure = $"script {path} could not be read: {ex.Message}";
            return null;
        }

        var steps = new List<HwtStep>();
        foreach (var line in lines)
        {
            var words = line.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
                steps.Add(new HwtStep { Command = words[0], Arguments = words[1..] });
        }

        if (steps.Count == 0)
        {
            failure = $"script {path} holds no steps";
            return null;
        }

        return steps;
    }

    /// <summary>
    /// Runs the step through the host's script command of that name and blocks until it is
    /// done. False when the host has no such command or the command fails.
    /// </summary>
    public static bool Execute(HwtStep step)
    {
        var command = ScriptManager.CommandHandlers.FirstOrDefault(c => c.Name == step.Command);
        if (command == null)
        {
            // An unknown command would otherwise pass without a trace of why the walk went wrong.
            Log.Warn($"[HWT] no script command \"{step.Command}\"");
            return false;
        }

        return command.Execute(step.Arguments);
    }

    /// <summary>
    /// Index of the move step whose point (its first two arguments, in Area.WorldOf's plane) is
    /// nearest the position; 0 when the steps hold no readable move.
    /// </summary>
    public static int NearestMove(List<HwtStep> steps, Position position)
    {
        var (x, y) = Area.WorldOf(position);
        var nearest = 0;
        var best = double.MaxValue;
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i].Command != "move" || steps[i].Arguments.Length < 2 ||
                !double.TryParse(steps[i].Arguments[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var stepX) ||
                !double.TryParse(steps[i].Arguments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var stepY))
                continue;

            var distance = (stepX - x) * (stepX - x) + (stepY - y) * (stepY - y);
            if (distance < best)
            {
                best = distance;
                nearest = i;
            }
        }

        return nearest;
    }
}
