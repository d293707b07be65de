/*
 * Missions are flown through Flights, with a fixed world seed and session seed, so every run of a
 * mission takes the same course. The tests check each mission's ending and the mission it leads
 * to, how ProgressStore keeps scores and unlocks the branches, the pickup zone, the gaze returning
 * ahead, and failure when the carpet's condition runs out.
 */
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Tests;

public class MissionTests
{
    /// <summary>
    /// Each mission id becomes one theory case, so a failing mission is reported by name.
    /// </summary>
    public static TheoryData<string> Ids => new(Missions.All.Select(m => m.Id));

    /// Flown as the demo flies it; the nymph, where one comes, is refused, so the fight goes on to the usual ending.
    [Theory, MemberData(nameof(Ids))]
    public void TheAutopilotFliesEachMissionToItsEnd(string id)
    {
        var m = Missions.Find(id)!;
        var s = Flights.Fly(m);
        // If the autopilot has not completed the mission within Fly's 900-second cap, this message
        // gives the session's state at the moment the flight stopped.
        Assert.True(s.State == MissionState.Complete, $"{s.State} after {s.Elapsed:0} s: {s.FailReason} (objective {s.ObjectiveIndex}, condition {s.Condition:0}, guard {s.GuardHealth:0}, wave {s.WaveNumber}, at {s.Flight.Player.Position})");
        Assert.Equal(Ending.Delivered, s.Result.Ending);
        // The Delivered ending must lead to the mission named as NextMission.
        Assert.Equal(m.NextMission, m.LeadsTo(s.Result.Ending));
        // Fly is called with give false, so the nymph, where there is one, is refused and must end
        // Gone.
        if (m.Nymph != null) Assert.Equal(NymphPhase.Gone, s.Nymph?.Phase);
    }

    [Fact]
    public void GivingTheNymphTheCargoEndsOnHerBranch()
    {
        // With give true, Choose(true) answers the choice each time AwaitingChoice is set; the
        // GaveAway ending leads to NymphsBargain.
        var s = Flights.Fly(Missions.PharaohsScarab, give: true);
        Assert.Equal(MissionState.Complete, s.State);
        Assert.Equal(Ending.GaveAway, s.Result.Ending);
        Assert.Equal(Missions.NymphsBargain.Id, Missions.PharaohsScarab.LeadsTo(s.Result.Ending));
    }

    [Fact]
    public void RecordKeepsTheBestRunAndEveryEndingReached()
    {
        var first = Missions.PharaohsScarab.Id;
        // Open loads the progress again on every call, so each check sees what the last Record
        // stored.
        bool Open(MissionDefinition m) => Missions.IsUnlocked(m, ProgressStore.Load());
        Assert.False(Open(Missions.BeyondThePortal) || Open(Missions.NymphsBargain));

        // The first run is recorded, and Record returns true; the GaveAway ending opens
        // NymphsBargain alone.
        Assert.True(ProgressStore.Record(first, new MissionResult(900, 2, 100, 80, 0, 0, 0, Ending.GaveAway)));
        Assert.True(Open(Missions.NymphsBargain) && !Open(Missions.BeyondThePortal));

        // A score of 500 is below the stored 900, so Record returns false and 900 is kept. Its
        // Delivered ending is still added, and that opens BeyondThePortal.
        Assert.False(ProgressStore.Record(first, new MissionResult(500, 3, 90, 90, 0, 0, 0, Ending.Delivered)));
        Assert.Equal(900, ProgressStore.Load()[first].Score);
        Assert.True(Open(Missions.NymphsBargain) && Open(Missions.BeyondThePortal));

        // 1200 beats 900, so Record returns true, and NymphsBargain stays open because the
        // GaveAway ending is still recorded.
        Assert.True(ProgressStore.Record(first, new MissionResult(1200, 3, 80, 100, 0, 0, 0, Ending.Delivered)));
        Assert.Equal(1200, ProgressStore.Load()[first].Score);
        Assert.True(Open(Missions.NymphsBargain));
    }

    /// Held over Battery Park: only a slow carpet low enough over the lawn picks the flame up.
    [Theory]
    [InlineData(40f, 0f, ZoneStatus.TooHigh)]
    [InlineData(10f, 20f, ZoneStatus.TooFast)]
    [InlineData(10f, 0f, ZoneStatus.Hovering)]
    public void HoveringInTheZoneCompletesTheObjective(float height, float speed, ZoneStatus zone)
    {
        var s = Flights.Start(Missions.TorchOfLiberty);
        var site = s.Definition.Objectives[0].Site;
        var seen = ZoneStatus.Away;
        // Every frame the carpet is put back over the site at the given height above the surface,
        // with the given speed and no input, so only the zone test decides what happens.
        for (float t = 0; t < 3; t += Flights.Step)
        {
            s.Flight.Player.Position = new Vector3(site.X, s.World.SurfaceHeight(site.X, site.Y) + height, site.Y);
            s.Flight.Player.Speed = speed;
            s.Update(Flights.Step, default);
            // Zone is read only while the first objective is current, because after a pickup the
            // index moves on and Zone describes the next objective.
            if (s.ObjectiveIndex == 0) seen = s.Zone;
        }
        Assert.Equal(zone, seen);
        // Only the Hovering case (10 high, speed 0) picks up the cargo; 40 high is TooHigh, and 10
        // high at speed 20 is TooFast.
        Assert.Equal(zone == ZoneStatus.Hovering, s.Carrying);
    }

    /// Looking up with the mouse held, then letting go: the gaze eases back to dead ahead.
    [Fact]
    public void TheGazeReturnsAheadWhenMouselookIsReleased()
    {
        var s = Flights.Start(Missions.PharaohsScarab);
        // A single frame of mouselook turns the head; the three seconds that follow, with no
        // input, must bring yaw back to 0 and pitch back to RestPitch, each within 0.01.
        s.Update(Flights.Step, new InputState { Looking = true, LookX = 1f, LookY = 0.8f });
        for (float t = 0; t < 3; t += Flights.Step) s.Update(Flights.Step, default);
        Assert.Equal(0f, s.Flight.Player.HeadYaw, 0.01f);
        Assert.Equal(Player.RestPitch, s.Flight.Player.HeadPitch, 0.01f);
    }

    /// Sitting still in the storm, the horde wears the carpet down to nothing.
    [Fact]
    public void TheMissionFailsWhenTheCarpetsConditionRunsOut()
    {
        var s = Flights.Start(Missions.NymphsBargain);
        // Full reverse throttle every frame, for at most 300 seconds, and the loop stops as soon
        // as the state leaves Active.
        for (float t = 0; t < 300 && s.State == MissionState.Active; t += Flights.Step)
            s.Update(Flights.Step, new InputState { Throttle = -1 });
        Assert.Equal(MissionState.Failed, s.State);
        Assert.Equal(0, s.Condition);
        // The fail reason must be the survival rule's LostReason; NymphsBargain has a Survival
        // rule, which is why the ! holds here.
        Assert.Equal(s.Definition.Survival!.LostReason, s.FailReason);
    }
}
