namespace SkyCarpet.Game;

/// <summary>The controls read for one frame of flight.</summary>
public readonly record struct InputState(float Throttle, float Turn, float Climb, float LookX, float LookY,
                                         bool Looking, float SpeedNudge, bool Fire = false);
