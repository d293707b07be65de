using SkyCarpet.Game;

namespace SkyCarpet.Tests;

/// Sessions made and stepped the way the game's --demo makes and steps them.
static class Flights
{
    public const float Step = 1 / 60f;

    public static MissionSession Start(MissionDefinition m)
    {
        // Fixed seeds give every test the same world and the same session.
        var s = new MissionSession(World.Create(m.Region, 1337), m, seed: 1);
        s.Begin();
        return s;
    }

    /// Flies the autopilot until the mission ends or the cap runs out, answering the nymph as told.
    public static MissionSession Fly(MissionDefinition m, bool give = false, float cap = 900)
    {
        var s = Start(m);
        // At 1/60 s a step, the default cap of 900 s allows at most 54,000 steps.
        for (float t = 0; t < cap && s.State == MissionState.Active; t += Step)
        {
            var input = Autopilot.Steer(s);
            if (s.AwaitingChoice) s.Choose(give);
            s.Update(Step, input);
        }
        return s;
    }
}
