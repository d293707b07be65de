using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// The demo's pilot. It flies the live situation: chase the sorceress while dueling, chase the
/// fugitive while hunting, shoot raiders while defending, otherwise head for the exit, climbing
/// over whatever lies ahead. Pure function of session state: the caller owns all timing.
/// </summary>
public static class Autopilot
{
    private const float CruiseClearance = 25;
    private const float ApproachRange = 160;
    private const float FireCone = 0.35f; // ~20 degrees of the nose
    private const float FireRange = 140;
    private const float PortalSpeed = 12;
    private const float ExitApproach = 220;
    private const float HuntSpeed = 34;
    private const float HuntCloseSpeed = 9;
    private const float ChaseTailSpeed = 30;
    private const float DuelCloseSpeed = 14;
    private const float PatrolLift = 20;

    public static InputState Steer(MissionSession s)
    {
        if (s.Dueling) { var so = s.Sorceress; if (so != null) return Close(s, so.Position, DuelCloseSpeed); }
        var thief = s.Fugitive;
        if (thief != null && !s.ThiefCaught && s.Portal == null) return Close(s, thief.Position, MathF.Max(ChaseTailSpeed, thief.Velocity.Length() + 2), 50);
        if (s.Defending)
        {
            var raider = NearestRaider(s);
            if (raider == null) // between waves: hover over the defended point
                return Close(s, s.DefensePoint + Vector3.Up * PatrolLift, 0);
            return Close(s, raider.Position, HuntCloseSpeed, HuntSpeed);
        }

        // Otherwise: head for the exit.
        var player = s.Flight.Player;
        var exit = s.Exits.FirstOrDefault(e => e.True)?.Position ?? s.TargetPosition;
        if (exit == null) return new InputState { Throttle = -1, Fire = Fire(s) };
        var to = new Vector2(exit.Value.X - player.Position.X, exit.Value.Z - player.Position.Z);
        float dist = to.Length();
        // A true exit is preferred over TargetPosition; if neither is set, the pilot brakes and
        // only fires.
        float err = MathHelper.WrapAngle(MathF.Atan2(-to.X, -to.Y) - player.Yaw); // flight yaw faces world -Z at yaw 0
        float steer = Math.Clamp(err * 2.5f, -1, 1);
        // Cruise speed is 50 beyond 250 units, otherwise 0.12 per unit clamped to 2..50: at 100
        // units it is 12, at 10 units it is 2.
        float target = dist > 250 ? 50 : Math.Clamp(dist * 0.12f, 2, 50);
        // A heading error of 0.65 rad or more cuts speed to 35% so the turn completes before the
        // run.
        target *= Math.Clamp(1 - MathF.Abs(err), 0.35f, 1); // hold the nose down the lane
        if (s.Portal != null || (s.Exits.FirstOrDefault(e => e.True) != null && dist < ExitApproach))
        {
            // Line up on the lit disc, dropped to its center.
            float lift = Math.Clamp((exit.Value.Y - 1 - player.Position.Y) * 0.4f, -1, 1);
            // Close to the exit the 50-cap target is ignored; speed aims at 12, down to 30% of
            // that when off heading.
            return new InputState { Throttle = Math.Clamp((PortalSpeed * Math.Clamp(1 - MathF.Abs(err), 0.3f, 1) - player.Speed) * 0.5f, -1, 1), Turn = steer, Climb = lift };
        }
        float thrust = Math.Clamp((target - player.Speed) * 0.5f, -1, 1);
        // Cruise above what lies ahead, easing down toward the exit as it nears.
        float top = AheadTop(s), goal = top + CruiseClearance;
        // At 80 of 160 units, cruise height is halfway between clearance height and 5 above the
        // exit or obstacle.
        float cruise = dist > ApproachRange ? goal : MathHelper.Lerp(MathF.Max(exit.Value.Y, top) + 5, goal, dist / ApproachRange);
        float climb = Math.Clamp((cruise - player.Position.Y) * 0.25f, -1, 1);
        return new InputState { Throttle = thrust, Turn = steer, Climb = climb, Fire = Fire(s) };
    }

    private static float AheadTop(MissionSession s)
    {
        var p = s.Flight.Player;
        // Sampled under the carpet and at 30, 60 and 100 units ahead, so a climb starts before
        // reaching a wall.
        float top = s.World.ObstacleTop(p.Position.X, p.Position.Z, 6);
        foreach (float d in new[] { 30f, 60, 100 })
        {
            var c = p.Position + p.Forward * d;
            top = MathF.Max(top, s.World.ObstacleTop(c.X, c.Z, 6));
        }
        return top;
    }

    /// <summary>Fire whenever a live, unshaken foe is within range and near the nose.</summary>
    private static bool Fire(MissionSession s)
    {
        var p = s.Flight.Player;
        return s.Enemies.Any(e =>
        {
            // Dead and downed foes can neither shoot nor be hit.
            if (e.State is EnemyState.Knocked or EnemyState.Flee || e.Shaken) return false;
            var to = e.Position - p.Eye;
            float d = to.Length();
            // The dot product is clamped because rounding can push it past ±1, where Acos gives
            // NaN.
            return d < FireRange && MathF.Acos(Math.Clamp(Vector3.Dot(to / d, p.Look), -1, 1)) < FireCone;
        });
    }

    private static Enemy? NearestRaider(MissionSession s)
    {
        var at = s.Flight.Player.Position;
        // Returns null when no raider is up, which selects the hover branch.
        return s.Enemies.Where(e => e is { Raider: true, State: not (EnemyState.Knocked or EnemyState.Flee) }).MinBy(e => Vector3.DistanceSquared(e.Position, at));
    }

    /// <summary>Fly at a foe: eased from hover speed toward full speed by distance, climbing only enough to clear what is underfoot.</summary>
    private static InputState Close(MissionSession s, Vector3 target, float closeSpeed, float farSpeed = HuntSpeed)
    {
        var p = s.Flight.Player;
        var to = new Vector2(target.X - p.Position.X, target.Z - p.Position.Z);
        float dist = to.Length();
        float err = MathHelper.WrapAngle(MathF.Atan2(-to.X, -to.Y) - p.Yaw);
        // Inside 8 units the bearing swings wildly, so steering is held straight.
        float steer = dist < 8 ? 0 : Math.Clamp(err * 2.5f, -1, 1);
        // Speed is closeSpeed within 30 units and farSpeed from 180; at 105 it is halfway.
        float chase = MathHelper.Lerp(closeSpeed, farSpeed, Math.Clamp((dist - 30) / 150, 0, 1));
        float thrust = Math.Clamp((chase * Math.Clamp(1 - MathF.Abs(err) * 0.6f, 0.35f, 1) - p.Speed) * 0.5f, -1, 1);
        float top = AheadTop(s) + (dist > 120 ? 18 : 6);
        float lift = Math.Clamp((MathF.Max(target.Y - 1.5f, top) - p.Position.Y) * 0.3f, -1, 1);
        return new InputState { Throttle = thrust, Turn = steer, Climb = lift, Fire = Fire(s) };
    }
}
