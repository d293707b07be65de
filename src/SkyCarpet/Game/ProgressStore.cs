using System.Text.Json;
using BravoTra.Diagnostics;

namespace SkyCarpet.Game;

/// <summary>The saved records, one small file beside the settings: each mission's best run and the endings reached, which unlock the missions they lead to.</summary>
internal static class ProgressStore
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyCarpet", "progress.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The records saved so far, empty when there are none or the file can't be read.</summary>
    public static Dictionary<string, MissionBest> Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Dictionary<string, MissionBest>>(File.ReadAllText(FilePath), Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            AppLog.Warn("The saved progress couldn't be read", ex);
        }

        return [];
    }

    /// <summary>Keeps a finished run: its ending joins those reached, and it replaces the best when it scores more. Returns whether it is a new best.</summary>
    public static bool Record(string missionId, MissionResult result)
    {
        var all = Load();
        var old = all.GetValueOrDefault(missionId);
        var reached = new HashSet<Ending>(old?.Reached ?? []) { result.Ending };
        bool better = old is null || result.Score > old.Score;
        all[missionId] = better ? new MissionBest(result.Score, result.Stars, result.Seconds, reached) : old! with { Reached = reached };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The progress couldn't be saved", ex);
        }

        return better;
    }
}
