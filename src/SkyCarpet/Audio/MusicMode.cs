namespace SkyCarpet.Audio;

/// <summary>
/// None is 0, so a default MusicMode value is None.
/// </summary>
enum MusicMode
{
    None,
    Title,
    Flight,
}
