using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Xna.Framework.Input;

namespace SkyCarpet;

/// What is kept between runs, in one small file.
/// A key that has never been set, or a saved key that the game keeps for itself, falls back to its default, because the file is easy to hand-edit.
internal sealed record GameSettings(
    bool CheckForUpdates = true,
    Keys[]? Bindings = null,
    bool Vibration = true,
    bool Guide = true)
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyCarpet", "settings.json");
    /// <summary>
    /// Enums are written as names, so the file lists keys such as "W" that can be edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// A file with fewer bindings than there are acts, or one naming a reserved key, gets the
    /// default for that slot.
    /// </summary>
    public Keys KeyFor(BindAction a) => Bindings is { } b && (int)a < b.Length && !KeyBindings.Reserved(b[(int)a]) ? b[(int)a] : KeyBindings.Defaults[(int)a];

    /// Moves a key to an action and gives that action's old key to whichever action had the new one, so no two acts share a key.
    public GameSettings Bind(BindAction a, Keys k)
    {
        // The list starts from KeyFor, so missing or reserved entries are repaired before the
        // swap. If k is already this act's key, taken is this act and nothing changes.
        var all = KeyBindings.Actions.Select(KeyFor).ToArray();
        var taken = Array.IndexOf(all, k);
        if (taken >= 0) all[taken] = all[(int)a];
        all[(int)a] = k;
        return this with { Bindings = all };
    }

    public static GameSettings Load()
    {
        try
        {
            // A file holding just "null" deserializes to null, and falls back to defaults too.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException) { /* nothing saved, nothing wrong */ }

        return new();
    }

    /// Writes it back, or does nothing: losing this is one preference, never worth the game coming down to keep it.
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* nothing saved, nothing wrong */ }
    }
}
