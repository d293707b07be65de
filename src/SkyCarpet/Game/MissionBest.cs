namespace SkyCarpet.Game;

/// <summary>A mission's best run (its score, stars and time) and every ending ever reached in it.</summary>
public sealed record MissionBest(int Score, int Stars, float Seconds, HashSet<Ending> Reached);
