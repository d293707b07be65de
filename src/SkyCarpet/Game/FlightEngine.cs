using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// Flight model: eased turning and climbing, banking into turns, and collision
/// against buildings that slides the carpet clear and costs it speed.
/// </summary>
public sealed class FlightEngine
{
    /// <summary>
    /// Public so other code can place the camera and collision at the same heights the flight model
    /// uses.
    /// </summary>
    public const float EyeHeight = 1.7f;

    public const float Clearance = .8f;

    public const float CarpetRadius = 1.6f;

    private const float RiderHeight = 2.2f;
    public const float MaxSpeed = 50f;
    private const float Accel = 11f;
    private const float MaxTurnRate = 1.1f;      // yaw, rad/s
    private const float TurnResponse = 3f;       // how quickly the turn builds, /s
    private const float MaxClimb = 11f;          // m/s
    private const float ClimbResponse = 3f;
    private const float Ceiling = 320f;
    private const float BankPerTurn = .42f;      // rad of roll per rad/s of turn at flight speed
    private const float BumpCooldown = .5f;      // seconds before another loss of speed
    private const float ForgetInterval = 5f;

    private float bumpTimer;
    private float forgetTimer;
    private bool touching;

    public Player Player { get; }

    public FlightEngine(World world, Vector2 start, float altitude, float yaw)
    {
        World = world;
        Player = new Player
        {
            Position = new Vector3(start.X, world.SurfaceHeight(start.X, start.Y) + altitude, start.Y),
            Yaw = yaw,
        };
    }

    public World World { get; }
    /// <summary>Seconds of flight, for bobbing and simple animation.</summary>
    public double Time { get; private set; }

    /// <summary>Raised when the carpet strikes something and loses speed.</summary>
    public event Action<GameEvent> Event;

    public float AltitudeAboveGround => Player.Position.Y
        - World.SurfaceHeight(Player.Position.X, Player.Position.Z);

    public void Update(float dt, InputState input)
    {
        Time += dt;
        var p = Player;

        // Turn rate eases in and out, so a turn has weight.
        p.TurnRate = Approach(p.TurnRate, input.Turn * MaxTurnRate, TurnResponse, dt);
        // Wrapping keeps yaw within [-π, π] however long the carpet keeps turning.
        p.Yaw = MathHelper.WrapAngle(p.Yaw + p.TurnRate * dt);

        // Throttle and speed nudges change the speed within its limits.
        p.Speed = Math.Clamp(p.Speed + input.Throttle * Accel * dt + input.SpeedNudge, 0, MaxSpeed);

        p.VerticalSpeed = Approach(p.VerticalSpeed, input.Climb * MaxClimb, ClimbResponse, dt);

        // Bank into the turn and tilt for the climb — more as the carpet moves faster.
        var speedScale = Math.Clamp(p.Speed / 15f, .25f, 1.2f);
        // At 15 m/s the scale is 1, so a full turn of 1.1 rad/s leans the carpet 1.1 × 0.42 ≈ 0.46
        // rad. The scale caps at 1.2 from 18 m/s up and never drops below 0.25.
        p.Bank = Approach(p.Bank, p.TurnRate * BankPerTurn * speedScale, 4, dt);
        p.Tilt = Approach(p.Tilt, p.VerticalSpeed * .012f, 4, dt);

        // Look around while mouselooking; the gaze drifts back to dead ahead when free.
        if (input.Looking)
        {
            // Look deltas are added unscaled by dt, and the head is held to about ±137° of yaw and
            // -74° to 57° of pitch.
            p.HeadYaw = Math.Clamp(p.HeadYaw + input.LookX, -2.4f, 2.4f);
            p.HeadPitch = Math.Clamp(p.HeadPitch + input.LookY, -1.3f, 1.0f);
        }
        else
        {
            p.HeadYaw = Approach(p.HeadYaw, 0, 2.5f, dt);
            p.HeadPitch = Approach(p.HeadPitch, Player.RestPitch, 2.5f, dt);
        }

        // Collide compares this height from before the move against roof tops to tell a landing
        // from a side hit.
        var prevY = p.Position.Y;
        p.Position += p.Forward * p.Speed * dt + Vector3.Up * p.VerticalSpeed * dt;
        Collide(prevY, dt);

        // Every few seconds, drop the chunks far from the carpet.
        forgetTimer += dt;
        // Forget is called at most once per ForgetInterval, not every frame.
        if (forgetTimer > ForgetInterval)
        {
            forgetTimer = 0;
            var (ccx, ccz) = World.ChunkOf(p.Position.X, p.Position.Z);
            World.Forget(ccx, ccz, 14);
        }
    }

    private void Collide(float prevY, float dt)
    {
        var p = Player;
        var pos = p.Position;
        // MinValue stands for "no roof underneath", leaving the ground clamp below to decide.
        float floorY = float.MinValue;
        bool struck = false;
        // The cooldown counts down every frame, touching or not.
        bumpTimer -= dt;

        foreach (var b in World.BuildingsNear(pos.X, pos.Z))
        {
            float top = b.CollisionTop;
            // Skip buildings the carpet is wholly above (by more than Clearance) or wholly below
            // (the rider's head under the base).
            if (pos.Y > top + Clearance || pos.Y + RiderHeight < b.Base) continue;

            Vector2 toCentre;
            float dist;
            bool exactlyOver;
            if (b.IsRound)
            {
                float radius = b.Width / 2;
                toCentre = new Vector2(pos.X - b.CenterX, pos.Z - b.CenterZ);
                // For a round building the distance is taken from the rim, so it is negative
                // anywhere inside the footprint.
                dist = toCentre.Length() - radius;
                exactlyOver = dist < 0;
            }
            else
            {
                float cx = Math.Clamp(pos.X, b.X0, b.X1), cz = Math.Clamp(pos.Z, b.Z0, b.Z1);
                toCentre = new Vector2(pos.X - cx, pos.Z - cz);
                dist = toCentre.Length();
                exactlyOver = dist == 0;
            }
            // The clamp gives a box distance of zero inside its footprint, and that case is still
            // handled below.
            if (dist >= CarpetRadius) continue;

            // Coming from above: the carpet settles on the roof.
            if (prevY >= top + Clearance - .6f) { floorY = MathF.Max(floorY, top + Clearance); continue; }

            // Otherwise it is a side hit: push the carpet back out of the building.
            struck = true;
            // Inside a box footprint there is no direction to push along. A round building still
            // gets one from its centre.
            if (exactlyOver && !b.IsRound)
            {
                // Inside the footprint: move out past the nearest wall.
                var left = pos.X - b.X0; var right = b.X1 - pos.X;
                var front = pos.Z - b.Z0; var back = b.Z1 - pos.Z;
                var nearest = MathF.Min(MathF.Min(left, right), MathF.Min(front, back));
                // On a tie, the walls are tried in the order left, right, front, back.
                if (nearest == left) pos.X = b.X0 - CarpetRadius;
                else if (nearest == right) pos.X = b.X1 + CarpetRadius;
                else if (nearest == front) pos.Z = b.Z0 - CarpetRadius;
                else pos.Z = b.Z1 + CarpetRadius;
            }
            else
            {
                // Exactly at the centre there is no outward direction to take.
                if (toCentre.LengthSquared() < 1e-6f) toCentre = new Vector2(-p.Forward.X, -p.Forward.Z);
                // The guard above ensures the vector is not zero here, so normalizing it cannot
                // give NaN.
                toCentre.Normalize();
                // Push out until the carpet's rim just clears the surface.
                var pushed = CarpetRadius - dist;
                // Several buildings are resolved in turn, so a later push can move the carpet back
                // toward an earlier building.
                pos.X += toCentre.X * pushed;
                pos.Z += toCentre.Y * pushed;
            }
        }

        // Always clear of the ground.
        floorY = MathF.Max(floorY, World.SurfaceHeight(pos.X, pos.Z) + Clearance);
        // Landing cancels only downward speed, so a climb that has already begun keeps going.
        if (pos.Y < floorY) { pos.Y = floorY; p.VerticalSpeed = MathF.Max(0, p.VerticalSpeed); }
        if (pos.Y > Ceiling) { pos.Y = Ceiling; p.VerticalSpeed = MathF.Min(0, p.VerticalSpeed); }
        p.Position = pos;

        // Speed halves only on the first frame of a side contact and at most once per
        // BumpCooldown. A continuing scrape costs nothing more.
        if (struck && !touching && bumpTimer <= 0f) { p.Speed *= .5f; bumpTimer = BumpCooldown; Event?.Invoke(GameEvent.Bump); }
        touching = struck;
    }

    /// <summary>
    /// Exponential easing, independent of the frame rate. With rate 3 at dt 1/60, it closes 1 -
    /// e^-0.05 ≈ 4.9% of the gap per frame and never overshoots.
    /// </summary>
    private static float Approach(float value, float target, float rate, float dt)
        => value + (target - value) * (1 - MathF.Exp(-rate * dt));
}
