/*
 * Runs one mission of the flying-carpet game from briefing to its result. A session is built from
 * a world and a mission definition. Begin moves it from briefing to active and sets up whichever
 * modes the definition enables: an escape ring, a fugitive chase, cargo carried from the start, or
 * a duel site. Each Update feeds input to the flight engine, then advances gusts, enemies,
 * objectives, pickups, portals and the active mode. Every mode reads and writes the same shared
 * state: Condition, Carrying, ObjectiveIndex, the Enemies and Gusts lists, and State. Fail and
 * Finish are the only ways out of Active, and both ignore later calls. Gameplay moments are
 * reported through the Event action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public sealed class MissionSession
{
    // Distances (metres) deciding how the fugitive behaves.
    private const float ChaseFarBehind = 450f, ChaseClose = 80f;
    /// <summary>
    /// Pace multiplier used when the carpet is more than ChaseFarBehind away; with a route speed of
    /// 30 the fugitive runs at 18.6 m/s.
    /// </summary>
    private const float ChaseEaseOff = 0.62f;
    /// <summary>
    /// Pace multiplier used inside ChaseClose; with a route speed of 30 the fugitive sprints at
    /// 33.6 m/s.
    /// </summary>
    private const float ChaseSprint = 1.12f;
    // How long being hit keeps the fugitive too giddy to fly straight.
    private const float StaggerSeconds = 0.8f;
    // How far the fugitive swerves as it flees.
    private const float WeaveWidth = 14f;
    // How much faster a shaken fugitive runs, and how long that lasts.
    private const float BoltBoost = 1.45f, ShakeOffSeconds = 9f;
    // Distance within which the fugitive counts as reaching the last route point.
    private const float EscapeReach = 15f;

    /// <summary>
    /// Index of the chase route point the fugitive is heading for. StartChase sets it to 1 because
    /// the fugitive spawns on point 0, and RunFugitive only ever moves it forward, one point per
    /// frame.
    /// </summary>
    private int routeIndex;

    // --- Chase: a fugitive runs a fixed route, and the carpet must ---
    // knock it down before it reaches the end.
    public Enemy Fugitive { get; private set; }
    /// <summary>
    /// Gusts that have landed on the fugitive; HitFugitive compares this against the chase plan's
    /// Hits to decide between a stagger and a catch.
    /// </summary>
    public int ThiefHits { get; private set; }
    /// <summary>
    /// Once true, Current returns null for the chase and Hunted stops counting the chase, so
    /// ordinary thieves and vultures stop spawning unless cargo is carried.
    /// </summary>
    public bool ThiefCaught { get; private set; }
    /// <summary>
    /// Opened at the route's end by StartChase and cleared when the fugitive is caught, which also
    /// drops it from Portals.
    /// </summary>
    public Portal EscapePortal { get; private set; }

    // How far the fugitive still has to run along its route.
    public float ThiefToPortal
    {
        // Sums the straight line from the fugitive to its current target point, then each
        // remaining leg. Example: fugitive 10 m from point 2, legs 2→3 of 50 m and 3→4 of 40 m,
        // gives 100 m.
        get
        {
            // Reads 0 with no fugitive or no chase; RouteProgress checks ThiefCaught first, so a
            // caught fugitive shows full progress rather than this zero.
            if (Fugitive == null || Definition.Chase is not { } plan) return 0;
            float metres = 0;
            var at = Fugitive.Position;
            for (int i = routeIndex; i < plan.Route.Length; i++)
            {
                var next = RoutePoint(plan, i);
                metres += Vector3.Distance(at, next);
                at = next;
            }
            return metres;
        }
    }

    /// <summary>
    /// Full route length from the first point to the last, used by RouteProgress as the denominator
    /// against ThiefToPortal.
    /// </summary>
    private float ChaseLength
    {
        get
        {
            var plan = Definition.Chase;
            float metres = 0;
            // Starting at 1 pairs each point with the one before, so each leg is counted exactly
            // once.
            for (int i = 1; i < plan.Route.Length; i++)
                metres += Vector3.Distance(RoutePoint(plan, i - 1), RoutePoint(plan, i));
            return metres;
        }
    }

    /// <summary>
    /// Route entries are a ground spot plus a lift. The spot's Y is the world Z, and the height
    /// follows the terrain under the spot, so every route point sits a fixed lift above the ground.
    /// </summary>
    private Vector3 RoutePoint(ChasePlan plan, int i)
    {
        var (spot, lift) = plan.Route[i];
        return new Vector3(spot.X, World.Height(spot.X, spot.Y) + lift, spot.Y);
    }

    /// <summary>
    /// Called from Begin when the definition has a chase plan. It spawns the fugitive, opens the
    /// escape portal and builds the display objective. The route needs at least two points, because
    /// the portal's heading uses the last two.
    /// </summary>
    private void StartChase()
    {
        var plan = Definition.Chase;
        // Raider keeps the fugitive from despawning by distance in UpdateEnemies and counts it in
        // RaidersLeft. Approach is a state that UpdateEnemies does not intercept, so the fugitive
        // falls through to RunFugitive by its kind.
        Fugitive = new Enemy(EnemyKind.Fugitive, RoutePoint(plan, 0))
        {
            Raider = true,
            State = EnemyState.Approach,
        };
        Enemies.Add(Fugitive);
        routeIndex = 1;

        // The escape portal waits at the route's end, turned along the last leg.
        var end = RoutePoint(plan, plan.Route.Length - 1);
        // The last leg's direction turns the portal along the way the fugitive arrives.
        var before = RoutePoint(plan, plan.Route.Length - 2);
        var heading = end - before;
        // Raised 2 m above the final point. Atan2(-x, -z) is the same yaw convention Steer uses
        // for heading, and GaveAway is the ending the portal carries.
        EscapePortal = new Portal(end + Vector3.Up * 2f,
            MathF.Atan2(-heading.X, -heading.Z), Ending.GaveAway)
        { Age = PortalOpenSeconds };
        // Primes the ordinary thief spawner; an unfinished chase makes Hunted true, so thieves
        // start coming after this delay.
        thiefTimer = Definition.Enemies.ThiefFirstDelay;
        // Centred on the first route point with a 20 m radius. UpdateObjective never hovers a
        // Chase objective, so this only feeds the HUD label and hint.
        chaseObjective = new Objective(ObjectiveKind.Chase, plan.Label, plan.Hint,
            plan.Route[0].Spot, 20f, 30f, 2f, 0f);
    }

    // Shown like any other objective, though nothing is won by hovering in it.
    private Objective chaseObjective;

    /// <summary>
    /// Runs once per frame for the fugitive, in this order: coasting while staggered, advancing
    /// along the route, choosing pace from the gap to the carpet, weaving, then steering. Reaching
    /// the last point fails the mission.
    /// </summary>
    private void RunFugitive(Enemy e, float dt)
    {
        var plan = Definition.Chase;
        // Counts down the ShakeOffSeconds that HitFugitive sets after a non-final hit.
        e.Cooldown -= dt;

        // A positive Timer is the stagger after a hit. For StaggerSeconds the fugitive bleeds off
        // velocity toward 90 percent with a downward drift, and skips route-following entirely.
        if (e.Timer > 0)
        {
            e.Timer -= dt;
            Steer(e, e.Velocity * 0.9f + Vector3.Down * 2f, 30f, dt);
            return;
        }

        // Running through the route; reaching the last point loses the chase.
        var spot = RoutePoint(plan, routeIndex);
        // A point counts as reached within 15 m if it is the last one and within 25 m otherwise,
        // so intermediate corners are rounded without having to be hit exactly.
        if (Vector3.Distance(e.Position, spot) <
            (routeIndex == plan.Route.Length - 1 ? EscapeReach : EscapeReach + 10))
        {
            if (routeIndex == plan.Route.Length - 1)
            {
                // Fail does nothing unless the mission is still Active, so a fugitive that arrives
                // after the mission has ended changes nothing.
                Fail(plan.EscapedReason);
                return;
            }
            // Moves on by one point only; the new target is read straight away so this frame
            // already steers at it.
            routeIndex++;
            spot = RoutePoint(plan, routeIndex);
        }

        // Far ahead of the carpet it eases off; caught up with, it sprints.
        var gap = Vector3.Distance(e.Position, Flight.Player.Position);
        // Shaken takes precedence over the gap. With speed 30: shaken gives 43.5 m/s whatever the
        // distance; a 500 m gap gives 18.6; a 50 m gap gives 33.6; anything between 80 and 450 m
        // gives 30.
        var pace = plan.Speed * (e.Shaken ? BoltBoost
            : gap > ChaseFarBehind ? ChaseEaseOff : gap < ChaseClose ? ChaseSprint : 1f);

        // Heading for the next point, swerving while the carpet is close.
        var ahead = Toward(e.Position, spot);
        // The weave applies only within 160 m and never while shaken. The crossed vector is
        // horizontal and perpendicular to the heading. The sine of Anim times 2.1 swings the
        // target up to 14 m either side, with a period of about 3 s.
        if (gap < 160f && !e.Shaken)
        {
            var sideways = Vector3.Normalize(Vector3.Cross(ahead, Vector3.Up));
            spot += sideways * MathF.Sin(e.Anim * 2.1f) * WeaveWidth;
            ahead = Toward(e.Position, spot);
        }
        // The acceleration cap of 26 m/s² limits how sharply the weave and pace changes can take
        // effect.
        Steer(e, ahead * pace, 26f, dt);
    }

    /// <summary>
    /// Reached from HitEnemy when a gust comes within reach of the fugitive. With a plan of 3 hits,
    /// the first two stagger it and the third catches it.
    /// </summary>
    private void HitFugitive(Enemy e, Gust g)
    {
        ThiefHits++;
        if (ThiefHits < Definition.Chase.Hits)
        {
            // Sent reeling without losing the day: let it go again, ahead.
            e.Timer = StaggerSeconds;
            // Cooldown restarts the ShakeOffSeconds countdown that RunFugitive runs down.
            e.Cooldown = ShakeOffSeconds;
            // Pushed along the gust's direction at 16 m/s plus 5 m/s upward, which RunFugitive
            // then damps while Timer runs.
            e.Velocity = Vector3.Normalize(g.Velocity) * 16f + Vector3.Up * 5f;
            Raise(GameEvent.ThiefHit);
            return;
        }

        // Knock puts it into the Knocked tumble and counts it in EnemiesDowned. Clearing Fugitive
        // and EscapePortal removes the compass target and the portal from Portals.
        Knock(e, g);
        ThiefCaught = true;
        Fugitive = null;
        EscapePortal = null;
        Raise(GameEvent.ThiefCaught);

        // With a next mission a portal opens 40 m ahead (plus speed lead) and Finish waits for the
        // carpet to fly in; otherwise the mission completes on the spot.
        if (Definition.NextMission != null)
            OpenPortal(Ending.Delivered, 40f);
        else
            Finish(Ending.Delivered);
    }

    /// <summary>
    /// Starts high so nothing reads a gust as just fired before the first shot; UpdateGusts resets
    /// it to 0 on each shot.
    /// </summary>
    public float SinceGust { get; private set; } = 99;

    // --- Carpet condition ---------------------------------------------------
    // The reward lamps repair the cargo; hits cost condition.

    public float Condition { get; private set; } = 100;
    /// <summary>
    /// Starts high for the same reason; Damage resets it to 0 and Update adds dt each frame.
    /// </summary>
    public float SinceHit { get; private set; } = 99;

    /// <summary>
    /// Gems and lamps. Collected entries stay in the list with Taken set instead of being removed.
    /// </summary>
    public List<Pickup> Pickups { get; } = new();
    public List<Gust> Gusts { get; } = new();

    // --- Defence ------------------------------------------------------------
    // How the guarded asset holds up under raids.
    public float GuardHealth { get; private set; } = 100;
    /// <summary>
    /// Marks on the guarded asset, added by HurtGuarded at most once per AssetHitInterval and
    /// dropped by AgeImpacts after ImpactLife.
    /// </summary>
    public List<Impact> Impacts { get; } = new();
    public List<Hex> Hexes { get; } = new();
    /// <summary>
    /// Every enemy of every mode lives here. UpdateEnemies dispatches each one and removes those
    /// marked Gone after its loop.
    /// </summary>
    public List<Enemy> Enemies { get; } = new();
    /// <summary>
    /// The escape-ring portals. OpenExits rebuilds them, choosing a new true one each time.
    /// </summary>
    private readonly List<Portal> exits = new();

    // Speed (metres/second) below which a player is holding still enough to hover over an objective.
    public const float HoverSpeed = 8f;
    // How hard the cargo is jolted by bumping into something.
    private const float BumpDamage = 12f;
    // How much of its condition a collected lamp restores, up to full.
    private const float LampRepair = 25f;
    // Distances (metres) within which the player grabs a gem or a lamp.
    private const float GemReach = 3.5f, LampReach = 4f;
    // Seconds between gusts, and the speed (metres/second) they travel at.
    private const float GustCooldown = 0.6f, GustSpeed = 80f;
    // Seconds a gust lives after being fired.
    public const float GustLife = 1.6f;

    /// <summary>
    /// Seconds until the next gust may fire. It starts at 0, so the first press fires at once.
    /// </summary>
    private float gustTimer;
    /// <summary>
    /// Drives spawns, wave layouts, summons and the true exit. A fixed seed makes those repeatable;
    /// reward placement uses its own generator instead.
    /// </summary>
    private readonly Random rng;

    /// <summary>
    /// Built by Begin for survival missions and returned by Current ahead of every other objective.
    /// </summary>
    private Objective escapeObjective;

    // Points awarded per gem, per point of condition and per enemy downed.
    private const int GemPoints = 100, ConditionPoints = 20, DownedPoints = 150;
    // Points per second under par, and the most stars giving the cargo away
    // earns.
    private const int SecondsPoints = 10, GaveAwayMaxStars = 2;

    /// <summary>
    /// Builds the flight engine at the definition's start, hooks its events and lays out the
    /// rewards. Nothing moves until Begin leaves the briefing.
    /// </summary>
    public MissionSession(World world, MissionDefinition definition, int? seed = null)
    {
        Definition = definition;
        rng = new Random(seed ?? Random.Shared.Next());
        Flight = new FlightEngine(world, definition.Start, definition.StartAltitude,
            definition.StartYaw);
        // Every flight event is passed on unchanged. A bump while carrying also costs BumpDamage,
        // though Damage itself ignores it unless the mission is Active and Hunted.
        Flight.Event += e =>
        {
            Raise(e);
            if (e == GameEvent.Bump && Carrying)
                Damage(BumpDamage, "The " + CargoName + " was smashed to pieces.");
        };
        // Runs at construction, so the gems and lamps are in place during the briefing.
        PlaceRewards();
    }

    /// <summary>
    /// Lower-cased so the cargo name reads naturally inside the failure sentences.
    /// </summary>
    private string CargoName => Definition.Cargo.ToLowerInvariant();

    public MissionDefinition Definition { get; }
    public FlightEngine Flight { get; }
    public World World => Flight.World;

    // --- State ---
    public MissionState State { get; private set; } = MissionState.Briefing;
    /// <summary>
    /// Index into Definition.Objectives of the next hover objective. Reaching the array length
    /// means all are done, and Choose jumps straight there.
    /// </summary>
    public int ObjectiveIndex { get; private set; }

    /// <summary>
    /// The order decides which mode wins when several apply: survival, then chase, defence, an
    /// active duel, a freed sorceress (nothing), and finally the hover list.
    /// </summary>
    public Objective Current
    {
        get
        {
            if (Definition.Survival != null) return escapeObjective;
            if (Definition.Chase != null) return ThiefCaught ? null : chaseObjective;
            if (Defending) return defendObjective;
            if (Dueling) return duelObjective;
            if (SorceressFreed) return null;   // the duel is won; nothing left to do
            if (ObjectiveIndex >= Definition.Objectives.Length) return null;
            return Definition.Objectives[ObjectiveIndex];
        }
    }
    /// <summary>
    /// Set by a Pickup objective or StartsCarrying, and cleared by delivery, by the nymph bargain
    /// or by a thief grabbing the cargo; while set, the carpet is Hunted.
    /// </summary>
    public bool Carrying { get; private set; }
    public bool ObjectivesDone => ObjectiveIndex >= Definition.Objectives.Length;

    public float HoverProgress { get; private set; }
    public ZoneStatus Zone { get; private set; }

    public float Elapsed { get; private set; }
    public int GemsCollected { get; private set; }
    public int GemsTotal { get; private set; }
    public int EnemiesDowned { get; private set; }
    public string FailReason { get; private set; }
    public MissionResult Result { get; private set; }

    public event Action<GameEvent> Event;

    // Where the player should be heading, for the compass.
    public Vector3? TargetPosition
    {
        get
        {
            // An open mission portal overrides every objective for the compass.
            if (Portal != null) return Portal.Position;
            if (Current is { Kind: ObjectiveKind.Chase } && Fugitive != null)
                return Fugitive.Position;
            if (Current is { Kind: ObjectiveKind.Duel } && Sorceress != null)
                return Sorceress.Position;
            // The site is lifted to whichever is higher: the obstacle top there or the ground plus
            // the objective's minimum altitude. Site.Y maps to world Z.
            return Current == null ? null : new Vector3(Current.Site.X,
                MathF.Max(World.ObstacleTop(Current.Site.X, Current.Site.Y, 0f),
                          World.Height(Current.Site.X, Current.Site.Y) + Current.MinAltitude),
                Current.Site.Y);
        }
    }

    public float DistanceToTarget
    {
        get
        {
            // Portal, fugitive and sorceress distances are 3D, taken from one metre above the
            // carpet.
            if (Portal != null)
                return Vector3.Distance(Flight.Player.Position + Vector3.Up, Portal.Position);
            if (Current is { Kind: ObjectiveKind.Chase } && Fugitive != null)
                return Vector3.Distance(Flight.Player.Position + Vector3.Up, Fugitive.Position);
            if (Current is { Kind: ObjectiveKind.Duel } && Sorceress != null)
                return Vector3.Distance(Flight.Player.Position + Vector3.Up, Sorceress.Position);
            // Hover objectives use horizontal distance only, since UpdateObjective compares this
            // against Radius and checks altitude separately.
            return Current == null ? 0 : Vector2.Distance(
                new Vector2(Flight.Player.Position.X, Flight.Player.Position.Z), Current.Site);
        }
    }

    // Route progress for the HUD, 0..1. The chase measures what the thief has
    // left to run rather than how far the carpet has come.
    public float RouteProgress
    {
        get
        {
            // Chase progress is the share of the route the fugitive has already run: a 400 m route
            // with 100 m left reads 0.75.
            if (Definition.Chase != null)
                return ThiefCaught ? 1f
                    : Math.Clamp(1f - ThiefToPortal / ChaseLength, 0, 1);
            // Other missions compare the distance to the goal with the start-to-goal distance.
            // With start and goal 1000 m apart and the carpet 250 m from the goal, progress is
            // 0.75. The clamp keeps it at 0 if the carpet is farther away than the start was.
            var (start, goal) = Route;
            var pos = new Vector2(Flight.Player.Position.X, Flight.Player.Position.Z);
            return Math.Clamp(1f - Vector2.Distance(pos, goal) / Vector2.Distance(start, goal), 0, 1);
        }
    }

    private (Vector2 Start, Vector2 Goal) Route
    {
        get
        {
            // With at most one objective the route runs from the mission start to that objective;
            // otherwise it runs from the first objective's site to the last.
            if (Definition.Objectives.Length <= 1) return (Definition.Start, Definition.Objectives[0].Site);
            return (Definition.Objectives[0].Site, Definition.Objectives[^1].Site);
        }
    }

    /// <summary>
    /// Only the first call does anything; later calls see a state other than Briefing and return.
    /// </summary>
    public void Begin()
    {
        if (State != MissionState.Briefing) return;
        State = MissionState.Active;
        // Portal arrival also starts the ArrivalCoastSeconds window in which Update ignores input.
        if (Definition.ArrivesByPortal) Arrive();
        if (Definition.Survival is { } escape)
        {
            // Opens the ring of exits before the objective that points at the ring's centre.
            OpenExits();
            escapeObjective = new Objective(ObjectiveKind.Escape, escape.Label,
                escape.Hint, escape.Center, escape.Ring, 30f, 2f, 0f);
        }
        if (Definition.Chase != null) StartChase();
        // Cargo carried from the start needs the thief spawner primed here, just as a Pickup
        // objective primes it.
        if (Definition.StartsCarrying)
        {
            Carrying = true;
            thiefTimer = Definition.Enemies.ThiefFirstDelay;
        }
        // The sorceress is placed at Begin but stays shielded and silent until StartDuel.
        if (Definition.Duel != null) PlaceSorceress();
    }

    /// <summary>
    /// Advances one frame. The order matters: flight before gusts so shots leave from the new
    /// position, and enemies before objectives. Each mode step checks Active again, because an
    /// earlier step in the same frame may have ended the mission.
    /// </summary>
    public void Update(float dt, InputState input)
    {
        // The portal timer keeps running even while the briefing or a nymph encounter freezes
        // everything else.
        if (EnteredPortal) SincePortal += dt;
        // A briefing, or an encounter that stops time, skips the whole frame, flight included.
        if (State == MissionState.Briefing || UpdateEncounter(dt)) return;
        if (Arrival != null) Arrival.Age += dt;
        SinceArrival += dt;
        // After a portal arrival the controls are replaced by default input for
        // ArrivalCoastSeconds, so the carpet coasts out at ArrivalSpeed.
        if (Definition.ArrivesByPortal && SinceArrival < ArrivalCoastSeconds)
            input = default;
        Flight.Update(dt, input);
        SinceHit += dt;
        // New gusts fire only while Active, but gusts already in flight keep moving after the
        // mission ends.
        UpdateGusts(dt, input.Fire && State == MissionState.Active);
        UpdateEnemies(dt);
        AgeImpacts(dt);
        // After a failure or completion, flight, gusts and enemies keep animating, but hexes are
        // cleared and the timer, objectives and pickups stop.
        if (State != MissionState.Active)
        {
            Hexes.Clear();
            return;
        }
        // Elapsed counts only active time, which is what Finish compares against par.
        Elapsed += dt;
        UpdateObjective(dt);
        CollectPickups();
        UpdatePortal(dt);
        // Rechecking State here keeps a mission that failed or finished earlier in this frame from
        // running these steps.
        if (Definition.Survival != null && State == MissionState.Active) UpdateExits(dt);
        if (Defending && State == MissionState.Active) UpdateDefense(dt);
        if (Definition.Duel != null && State == MissionState.Active) UpdateHexes(dt);
    }

    /// <summary>
    /// Works out hover status for the current objective and advances it once hover progress is
    /// full.
    /// </summary>
    private void UpdateObjective(float dt)
    {
        var here = Current;
        if (here == null) return;

        // Chase, duel, defence and escape objectives are driven by their own code, so hover status
        // is reset and left alone.
        if (here.Kind == ObjectiveKind.Chase || here.Kind == ObjectiveKind.Duel
            || here.Kind == ObjectiveKind.Defend || here.Kind == ObjectiveKind.Escape)
        {
            Zone = ZoneStatus.Away;   // these objectives track themselves, not by hovering
            HoverProgress = 0;
            return;
        }

        var player = Flight.Player;
        float aboveGround = Flight.AltitudeAboveGround;
        float distance = DistanceToTarget;

        // The first failing check wins: a carpet that is both too high and too fast reports
        // TooHigh.
        Zone = distance > here.Radius ? ZoneStatus.Away
            : aboveGround > here.MaxAltitude ? ZoneStatus.TooHigh
            : aboveGround < here.MinAltitude ? ZoneStatus.TooLow
            : player.Speed > HoverSpeed ? ZoneStatus.TooFast
            : ZoneStatus.Hovering;

        // Progress fills at 1/HoverSeconds per second and drains at 1.5 per second. With
        // HoverSeconds of 4, two seconds of hovering give 0.5, and a fifth of a second away drops
        // it to 0.2.
        HoverProgress = Zone == ZoneStatus.Hovering
            ? HoverProgress + dt / here.HoverSeconds
            : MathF.Max(0, HoverProgress - dt * 1.5f);

        if (HoverProgress < 1f) return;

        // Resetting here means the next objective starts from zero.
        HoverProgress = 0;
        ObjectiveIndex++;

        // A Pickup objective starts the carrying phase and primes the thief spawner. Every other
        // hover kind counts as a delivery.
        if (here.Kind == ObjectiveKind.Pickup)
        {
            Carrying = true;
            thiefTimer = Definition.Enemies.ThiefFirstDelay;
            Raise(GameEvent.Pickup);
        }
        else
        {
            Carrying = false;
            Raise(GameEvent.Deliver);
            // After a delivery, defence takes precedence, then a duel, then a portal to the next
            // mission, and only then an immediate finish.
            if (Definition.Defense != null) StartDefense();
            else if (Definition.Duel != null) StartDuel();
            else if (Definition.NextMission != null) OpenPortal(Ending.Delivered, 35f);
            else Finish(Ending.Delivered);
        }
    }

    /// <summary>
    /// Checks each untaken pickup against a point one metre above the carpet. Squared distances
    /// avoid a square root per pickup.
    /// </summary>
    private void CollectPickups()
    {
        var position = Flight.Player.Position + Vector3.Up;
        foreach (var pickup in Pickups)
        {
            if (pickup.Taken) continue;
            float reach = pickup.Kind == PickupKind.Gem ? GemReach : LampReach;
            if (Vector3.DistanceSquared(pickup.Position, position) > reach * reach) continue;

            if (pickup.Kind == PickupKind.Lamp)
            {
                // A lamp touched while the carpet is not Hunted is left in place to be collected
                // later.
                if (!Hunted) continue;   // nothing is getting fixed right now -- save it
                // Capped at 100: collecting a lamp at 90 condition gives 100, not 115.
                Condition = MathF.Min(100, Condition + LampRepair);
                Raise(GameEvent.Lamp);
            }
            else
            {
                GemsCollected++;
                Raise(GameEvent.Gem);
            }
            pickup.Taken = true;
        }
    }

    /// <summary>
    /// Fires a gust when asked and allowed, then moves every gust and retires the spent ones.
    /// </summary>
    private void UpdateGusts(float dt, bool fire)
    {
        var player = Flight.Player;
        gustTimer -= dt;
        SinceGust += dt;
        if (fire && gustTimer <= 0)
        {
            gustTimer = GustCooldown;
            SinceGust = 0;
            // Spawns 3 m out from the eye along the look direction. Its velocity adds the carpet's
            // forward speed to GustSpeed, so a shot fired at speed still outruns the carpet.
            Gusts.Add(new Gust(player.Eye + player.Look * 3f, player.Look * GustSpeed + player.Forward * player.Speed));
            Raise(GameEvent.Gust);
        }

        foreach (var gust in Gusts)
        {
            gust.Age += dt;
            // Homing bends the velocity before the move, so this frame already travels on the new
            // bearing.
            Home(gust, dt);
            gust.Position += gust.Velocity * dt;
            // && binds tighter than ||, so enemy hits are tested only while Active and while the
            // gust is alive. Dropping below an obstacle top ends the gust in any state.
            if (State == MissionState.Active && gust.Age < GustLife && HitEnemy(gust)
                || gust.Position.Y < World.ObstacleTop(gust.Position.X, gust.Position.Z, 0f))
                gust.Age = GustLife;   // spend the charge early
        }
        // Removal happens after the loop, since removing from a list inside its foreach would
        // throw.
        Gusts.RemoveAll(g => g.Age >= GustLife);
    }

    /// <summary>
    /// Costs cargo condition. It does nothing unless the mission is Active and the carpet is
    /// Hunted, and failure follows at zero.
    /// </summary>
    private void Damage(float amount, string reason)
    {
        if (State != MissionState.Active || !Hunted) return;
        Condition = MathF.Max(0, Condition - amount);
        SinceHit = 0;
        Raise(GameEvent.ArtifactHit);
        // A mode's own lost reason outranks the caller's, in this order: survival, chase, then an
        // active duel. Only otherwise does the caller's text appear.
        if (Condition <= 0)
            Fail(Definition.Survival?.LostReason
                ?? Definition.Chase?.LostReason
                ?? (Dueling ? Definition.Duel.LostReason : reason));
    }

    /// <summary>
    /// The first reason wins; later calls see Failed and return.
    /// </summary>
    private void Fail(string reason)
    {
        if (State != MissionState.Active) return;
        State = MissionState.Failed;
        FailReason = reason;
        Raise(GameEvent.MissionFailed);
    }

    /// <summary>
    /// Scores the run. Example: 6 gems give 600, condition 72.4 rounds to 72 for 1440, 3 enemies
    /// downed give 450, and finishing 50 s under par gives 500, for 2990 in total. That condition
    /// is under 80 but at least 50, so it earns 2 stars.
    /// </summary>
    private void Finish(Ending ending)
    {
        if (State != MissionState.Active) return;
        State = MissionState.Complete;
        bool gaveAway = ending == Ending.GaveAway;
        // Giving the cargo away earns no time bonus and caps the stars.
        int score = GemsCollected * GemPoints
            + (int)MathF.Round(Condition) * ConditionPoints
            + EnemiesDowned * DownedPoints
            + (gaveAway ? 0 : (int)(MathF.Max(0, Definition.ParSeconds - Elapsed) * SecondsPoints));
        // Three stars need both condition of at least 80 and a finish within par; otherwise
        // condition alone decides between 2 and 1.
        int stars = Condition >= 80 && Elapsed <= Definition.ParSeconds ? 3
                  : Condition >= 50 ? 2 : 1;
        // Giving the cargo away caps the stars at GaveAwayMaxStars, on top of forgoing the time
        // bonus.
        if (gaveAway) stars = Math.Min(stars, GaveAwayMaxStars);
        DefenseOutcome outcome = null;
        if (Definition.Defense != null)
        {
            // Guard health is truncated, then scored at GuardPoints each.
            score += (int)GuardHealth * GuardPoints;
            // Guard health can only lower the stars: at 55 health the cap is 2.
            stars = Math.Min(stars, GuardHealth >= 70 ? 3 : GuardHealth >= 40 ? 2 : 1);
            outcome = new DefenseOutcome(GuardHealth);
        }
        // Result stays null until this point, so readers should check State is Complete first.
        Result = new MissionResult(score, stars, Elapsed, Condition,
            GemsCollected, GemsTotal, EnemiesDowned, ending, outcome);
        Raise(GameEvent.MissionComplete);
    }

    /// <summary>
    /// Uses its own generator seeded from the mission's position in Missions.All, so each mission
    /// lays its rewards out the same way on every play, whatever the session seed.
    /// </summary>
    private void PlaceRewards()
    {
        var rng = new Random((Missions.All.ToList().IndexOf(Definition) + 1) * 7919);
        var start = Definition.Start;
        // The first cluster lies between the mission start and the start of the route.
        var goal = Route.Start;

        // Gem clusters strung between the route points.
        void Cluster(Vector2 center, Vector2 dir, int count)
        {
            // Each cluster floats 16 to 34 m above the tallest obstacle within 25 m of its centre.
            float groundBase = HighestAround(center, 25f) + 16f + rng.NextSingle() * 18f;
            for (int i = 0; i < count; i++)
            {
                // The gems are spaced 9 m apart along dir and centred on the cluster: for 3 gems
                // the offsets are -9, 0 and 9 m. Each gem also bobs up to 2.5 m up or down.
                var spot = center + dir * ((i - (count - 1) / 2f) * 9f);
                Pickups.Add(new Pickup(PickupKind.Gem,
                    new Vector3(spot.X, groundBase + MathF.Sin(i * 0.9f) * 2.5f, spot.Y)));
            }
            GemsTotal += count;
        }

        // Skipped when the two points nearly coincide, since the normalised direction between them
        // would be meaningless.
        if (Vector2.Distance(start, goal) > 1f)
            Cluster(Vector2.Lerp(start, goal, 0.5f), Vector2.Normalize(goal - start), 3);

        int clusters = Definition.Rewards.GemClusters;
        for (int i = 0; i < clusters; i++)
        {
            // The clusters spread evenly over 6 to 94 percent of the path. Four clusters sit at
            // 0.17, 0.39, 0.61 and 0.83.
            float slot = 0.06f + 0.88f * (i + 0.5f) / clusters;
            var (center, heading) = PathAt(slot);
            // Each cluster is shifted up to 90 m to either side of the path and strung along its
            // heading, 5 gems each.
            Cluster(center + Across(heading) * ((rng.NextSingle() * 2 - 1) * 90f),
                heading, 5);
        }

        // Lamps run along the route too, a little to either side of it.
        int lamps = Definition.Rewards.Lamps;
        for (int i = 0; i < lamps; i++)
        {
            // Lamps sit at equal fractions of the path, so 3 lamps fall at 0.25, 0.5 and 0.75.
            // Each is shifted up to 40 m sideways and floats 14 m above the tallest obstacle
            // within 20 m.
            var (spot, heading) = PathAt((i + 1f) / (lamps + 1));
            var at = spot + Across(heading) * ((rng.NextSingle() * 2 - 1) * 40f);
            Pickups.Add(new Pickup(PickupKind.Lamp,
                new Vector3(at.X, HighestAround(at, 20f) + 14f, at.Y)));
        }
    }

    /// <summary>
    /// Rotates a 2D direction by a quarter turn, giving the sideways axis of a path leg.
    /// </summary>
    private static Vector2 Across(Vector2 along) => new(-along.Y, along.X);

    /// <summary>
    /// A chase path follows every route point; other missions use the straight start-to-goal line.
    /// </summary>
    private Vector2[] Path => Definition.Chase is { } plan
        ? plan.Route.Select(r => r.Spot).ToArray()
        : new[] { Route.Start, Route.Goal };

    // Where along the route t is, and which way it runs there.
    private (Vector2 Point, Vector2 Heading) PathAt(float t)
    {
        // Measures the whole path, then walks the legs subtracting each one's length. With legs of
        // 100 m and 300 m, t = 0.5 gives 200 m: 100 m into the second leg.
        var path = Path;
        float total = 0;
        for (int i = 1; i < path.Length; i++) total += Vector2.Distance(path[i - 1], path[i]);
        float at = t * total;
        for (int i = 1; i < path.Length; i++)
        {
            float leg = Vector2.Distance(path[i - 1], path[i]);
            var heading = Vector2.Normalize(path[i] - path[i - 1]);
            // The last leg clamps, so t beyond 1 stops at the final point instead of running off
            // the path.
            if (at <= leg || i == path.Length - 1)
                return (path[i - 1] + heading * MathF.Min(at, leg), heading);
            at -= leg;
        }
        // Reached only when the path has fewer than two points.
        return (path[0], Vector2.UnitX);
    }

    // The taller of the obstacles around a spot, so nothing seeds inside one.
    private float HighestAround(Vector2 c, float r)
    {
        // Samples the centre and eight points at 45° steps on a circle of radius r, keeping the
        // highest obstacle top.
        float h = World.ObstacleTop(c.X, c.Y, 4f);
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI / 4;
            h = MathF.Max(h, World.ObstacleTop(c.X + MathF.Cos(a) * r, c.Y + MathF.Sin(a) * r, 4f));
        }
        return h;
    }

    /// <summary>
    /// Nothing happens when no handler is attached.
    /// </summary>
    private void Raise(GameEvent e) => Event?.Invoke(e);

    // --- Defence ------------------------------------------------------------

    // Raider speeds (metres/second) and how fast each kind wears the guard down.
    private const float RobberRaidSpeed = 22f, GullRaidSpeed = 20f, BruteRaidSpeed = 13f;
    /// <summary>
    /// Damage per second while circling. A lone brute, at 0.8 per second, would take 125 s to empty
    /// a full 100 guard health.
    /// </summary>
    private const float RobberDamage = 0.35f, GullDamage = 0.25f, BruteDamage = 0.8f;
    // Gusts it takes to put a brute down.
    private const int BruteHits = 2;
    // Seconds between impact marks on the guarded asset, and how long each shows.
    private const float AssetHitInterval = 1.2f, ImpactLife = 0.6f;
    // Points awarded per whole point of guard health.
    private const int GuardPoints = 20;

    /// <summary>
    /// Throttles impact marks and AssetHit events to one per AssetHitInterval, while guard health
    /// still drops every frame.
    /// </summary>
    private float guardHitTimer;
    private Objective defendObjective;

    /// <summary>
    /// True from StartDefense until the last wave is beaten; while true, Current returns the defend
    /// objective.
    /// </summary>
    public bool Defending { get; private set; }
    public int WaveNumber { get; private set; }
    public int WaveCount => Definition.Defense?.Waves.Length ?? 0;
    public bool WaveActive { get; private set; }
    public float NextWaveIn { get; private set; }
    /// <summary>
    /// Counts every enemy flagged Raider that is not knocked down or fleeing, not only the ones
    /// spawned by waves.
    /// </summary>
    public int RaidersLeft => Enemies.Count(e => e.Raider
        && e.State != EnemyState.Knocked && e.State != EnemyState.Flee);

    public Vector3 DefensePoint
    {
        get
        {
            var plan = Definition.Defense;
            return new Vector3(plan.Site.X,
                World.Height(plan.Site.X, plan.Site.Y) + plan.Lift, plan.Site.Y);
        }
    }

    /// <summary>
    /// Starts after a defence-site delivery. The first wave waits FirstLull seconds.
    /// </summary>
    private void StartDefense()
    {
        var plan = Definition.Defense;
        Defending = true;
        NextWaveIn = plan.FirstLull;
        defendObjective = new Objective(ObjectiveKind.Defend, plan.Label, plan.Hint,
            plan.Site, plan.Radius, 30f, 2f, 0f);
        Raise(GameEvent.DefenseBegins);
    }

    /// <summary>
    /// Alternates between a lull that counts down to the next wave and an active wave that ends
    /// when RaidersLeft reaches zero.
    /// </summary>
    private void UpdateDefense(float dt)
    {
        var plan = Definition.Defense;
        guardHitTimer -= dt;

        if (!WaveActive)
        {
            NextWaveIn -= dt;
            // WaveNumber is the index of the wave about to spawn and also the count already
            // spawned, so it is incremented after use.
            if (NextWaveIn <= 0 && WaveNumber < WaveCount)
            {
                SpawnWave(plan, plan.Waves[WaveNumber]);
                WaveNumber++;
                WaveActive = true;
                Raise(GameEvent.WaveIncoming);
            }
            return;
        }

        // A wave is beaten when none of its raiders is still coming on.
        if (RaidersLeft == 0)
        {
            // Every raider of the wave is now knocked down, fleeing or gone.
            WaveActive = false;
            // With waves left a new lull begins; after the last wave the defence is won and the
            // mission moves on to a portal or to Finish.
            if (WaveNumber < WaveCount)
            {
                NextWaveIn = plan.Lull;
                Raise(GameEvent.WaveCleared);
            }
            else
            {
                Defending = false;
                Raise(GameEvent.DefenseWon);
                if (Definition.NextMission != null) OpenPortal(Ending.Delivered, 35f);
                else Finish(Ending.Delivered);
            }
        }
    }

    /// <summary>
    /// Impacts past ImpactLife are dropped after the ages are advanced.
    /// </summary>
    private void AgeImpacts(float dt)
    {
        foreach (var hit in Impacts) hit.Age += dt;
        Impacts.RemoveAll(i => i.Age > ImpactLife);
    }

    /// <summary>
    /// Places one wave around the defence site. Robbers come from random bearings, gulls from one
    /// shared gate, and brutes from the opposite side.
    /// </summary>
    private void SpawnWave(DefensePlan plan, Wave wave)
    {
        // Raiders come in from around the site, spread in angle.
        Vector3 Outside(float bearing, float spread)
        {
            // Bearing 0 lies on the site's negative-Z side and π on the opposite side. The
            // distance varies between 0.9 and 1.15 of SpawnDistance, and the height is 45 to 70 m
            // above obstacles.
            float a = bearing + (rng.NextSingle() * 2 - 1) * spread;
            var spot = plan.Site + new Vector2(MathF.Sin(a), -MathF.Cos(a))
                * plan.SpawnDistance * (0.9f + rng.NextSingle() * 0.25f);
            return new Vector3(spot.X,
                World.ObstacleTop(spot.X, spot.Y, 3f) + 45f + rng.NextSingle() * 25f,
                spot.Y);
        }

        // Every raider starts in Raid state, with a random orbit phase and an orbit radius of 0.8
        // to 1.2 times the site radius.
        Enemy Raider(EnemyKind kind, Vector3 at) => new(kind, at)
        {
            State = EnemyState.Raid,
            Raider = true,
            Orbit = rng.NextSingle() * MathF.PI * 2,
            OrbitRadius = plan.Radius * (0.8f + rng.NextSingle() * 0.4f),
        };

        // Zero spread, so each robber comes exactly from its own random bearing.
        for (int i = 0; i < wave.Robbers; i++)
            Enemies.Add(Raider(EnemyKind.Thief, Outside(rng.NextSingle() * MathF.PI * 2, 0f)));

        // The gulls share one gate near bearing 0, within 0.8 rad of it, then scatter up to 15 m
        // across and 10 m up from it.
        var gullGate = Outside(0f, 0.8f);
        for (int i = 0; i < wave.Gulls; i++)
            Enemies.Add(Raider(EnemyKind.Gull, gullGate + new Vector3(
                rng.NextSingle() * 30 - 15, rng.NextSingle() * 10, rng.NextSingle() * 30 - 15)));

        // Brutes come from around bearing π, up to 1 rad either way.
        for (int i = 0; i < wave.Brutes; i++)
            Enemies.Add(Raider(EnemyKind.Brute, Outside(MathF.PI, 1f)));
    }

    /// <summary>
    /// Moves one raider. Outside its orbit it flies straight at the keep; inside, it circles and
    /// wears the guard down.
    /// </summary>
    private void Raid(Enemy e, float dt)
    {
        var plan = Definition.Defense;
        var keep = DefensePoint;
        float speed = e.Kind switch
        {
            EnemyKind.Gull => GullRaidSpeed,
            EnemyKind.Brute => BruteRaidSpeed,
            _ => RobberRaidSpeed,
        };

        var flat = new Vector2(e.Position.X, e.Position.Z);
        // The 15 m margin means a raider starts circling a little before reaching its exact orbit
        // radius.
        if (Vector2.Distance(flat, plan.Site) > e.OrbitRadius + 15f)
        {
            // Still coming on.
            Steer(e, Toward(e.Position, keep) * speed, 12f, dt);
            // Returning here means only circling raiders do damage.
            return;
        }
        else
        {
            // Circling the keep, waiting for the carpet or for the guard to fold.
            e.Orbit += dt * speed * 0.5f / MathF.Max(e.OrbitRadius, 4f);
            var at = keep + new Vector3(MathF.Cos(e.Orbit) * e.OrbitRadius,
                MathF.Sin(e.Anim * 0.7f) * 2f, MathF.Sin(e.Orbit) * e.OrbitRadius);
            Steer(e, Toward(e.Position, at) * speed * 0.6f, 10f, dt);
        }

        // Wears the guarded asset down while circling it, each kind at its own rate.
        float force = e.Kind switch
        {
            EnemyKind.Gull => GullDamage,
            EnemyKind.Brute => BruteDamage,
            _ => RobberDamage,
        };
        // Damage is scaled by dt. The impact mark is placed on the line toward the keep, at most 8
        // m from the raider.
        HurtGuarded(force * dt, e.Position
            + Toward(e.Position, keep) * MathF.Min(Vector3.Distance(e.Position, keep), 8f));
    }

    /// <summary>
    /// Ignored unless Active. Guard health is clamped at 0, and reaching 0 fails the mission with
    /// the defence plan's reason.
    /// </summary>
    private void HurtGuarded(float amount, Vector3 at)
    {
        if (State != MissionState.Active) return;
        GuardHealth = MathF.Max(0, GuardHealth - amount);
        if (guardHitTimer <= 0f)
        {
            guardHitTimer = AssetHitInterval;
            Impacts.Add(new Impact(at));
            Raise(GameEvent.AssetHit);
        }
        if (GuardHealth <= 0) Fail(Definition.Defense.LostReason);
    }

    // --- Sorceress ----------------------------------------------------------
    // She circles the duel site and every few seconds throws a hex at where the
    // carpet is headed. Shoot the hex to break it. Take a hit and the carpet's
    // condition drops -- lose it all and the mission fails.

    public Enemy Sorceress { get; private set; }
    public bool Dueling { get; private set; }
    public int SorceressHits { get; private set; }
    public bool SorceressFreed { get; private set; }
    public float SinceFreed { get; private set; }
    /// <summary>
    /// Shielded means she has been placed but the duel has neither begun nor been won.
    /// </summary>
    public bool SorceressShielded => Sorceress != null && !Dueling && !SorceressFreed;

    // Hex speed (metres/second), how fast it turns, and how long it lives.
    private const float HexSpeed = 30f, HexTurn = 0.9f, HexLife = 5f;
    // How close a hex must come to hit the carpet or to be broken by a gust.
    private const float HexHitRadius = 2.4f, HexGustRadius = 4f;
    /// <summary>
    /// Condition lost when a hex reaches the carpet.
    /// </summary>
    private const float HexDamage = 8f;
    private const int DuelLamps = 2;
    private const float DuelStagger = 0.9f;
    /// <summary>
    /// Radius in metres around the sorceress at which summoned thieves appear.
    /// </summary>
    private const float SummonSpread = 25f;

    // Set when the duel begins.
    private Objective duelObjective;
    /// <summary>
    /// Seconds until her next hex; StartDuel sets the first one 2.5 s away.
    /// </summary>
    private float hexTimer;
    private int duelPhase;      // which of the escalating phases she is in, 0-based
    /// <summary>
    /// WardSeconds is her cooldown after a hit. Each phase adds 25 percent to her circling speed
    /// and cuts 20 percent from her cast interval: phase 2 circles 1.5 times as fast and casts at
    /// 0.6 of the base interval.
    /// </summary>
    private const float WardSeconds = 3.5f, PhaseSpeedUp = 0.25f, PhaseCastFaster = 0.2f;
    /// <summary>
    /// Speed multiplier applied while she is shaken.
    /// </summary>
    private const float WardDash = 1.6f;

    // How long the mission runs on once the sorceress is freed, before it
    // counts as won.
    public const float FreedSeconds = 7f;

    /// <summary>
    /// The duel centre on the ground plus the plan's lift, recomputed from the terrain on each
    /// read.
    /// </summary>
    private Vector3 DuelPoint
    {
        get
        {
            var plan = Definition.Duel;
            return new Vector3(plan.Center.X,
                World.Height(plan.Center.X, plan.Center.Y) + plan.Lift, plan.Center.Y);
        }
    }

    /// <summary>
    /// Called by Begin. A float.MaxValue cooldown keeps her from ever counting down to action
    /// before StartDuel.
    /// </summary>
    private void PlaceSorceress()
    {
        Sorceress = new Enemy(EnemyKind.Sorceress, DuelPoint)
        {
            Raider = true,
            State = EnemyState.Circle,
            Cooldown = float.MaxValue,   // silent until the duel begins
        };
        Enemies.Add(Sorceress);
    }

    /// <summary>
    /// Starts after a delivery to a duel mission. It restores condition to full, wakes her, sends
    /// other enemies fleeing and drops two lamps.
    /// </summary>
    private void StartDuel()
    {
        var plan = Definition.Duel;
        Dueling = true;
        Condition = 100;
        // She acts after 1 s, and the first hex comes 2.5 s in.
        Sorceress.Cooldown = 1.0f;
        hexTimer = 2.5f;
        duelObjective = new Objective(ObjectiveKind.Duel, plan.Label, plan.Hint,
            plan.Center, plan.Radius, 30f, 2f, 0f);

        // Any other enemies scatter.
        foreach (var e in Enemies)
        {
            // Knocked enemies keep tumbling; everyone else flees for FleeSeconds.
            if (e == Sorceress || e.State == EnemyState.Knocked) continue;
            e.State = EnemyState.Flee;
            e.Timer = FleeSeconds;
        }

        // Lamps, to tide the carpet over.
        for (int i = 0; i < DuelLamps; i++)
        {
            // The lamps sit at π/4 and 5π/4, on opposite sides at 80 percent of the duel radius.
            float a = MathF.PI * (0.25f + i);
            var p = plan.Center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * plan.Radius * 0.8f;
            Pickups.Add(new Pickup(PickupKind.Lamp,
                new Vector3(p.X, World.ObstacleTop(p.X, p.Y, 4f) + 14f, p.Y)));
        }
        Raise(GameEvent.ShieldBroken);
    }

    /// <summary>
    /// Drives the sorceress through each stage: freed, shielded, staggered, then circling and
    /// casting.
    /// </summary>
    private void RunSorceress(Enemy e, float dt)
    {
        var plan = Definition.Duel;
        var aim = Flight.Player.Position + Vector3.Up;

        // Once freed she drifts up toward 40 m above the duel point, and the mission finishes
        // after FreedSeconds.
        if (SorceressFreed)
        {
            SinceFreed += dt;
            Steer(e, Toward(e.Position, DuelPoint + Vector3.Up * 40f) * 3f, 4f, dt);
            Face(e, aim);
            if (SinceFreed >= FreedSeconds && State == MissionState.Active) Finish(Ending.Delivered);
            return;
        }

        // Before the fight her shield stands: she holds the spot and hurts no
        // one.
        if (!Dueling)
        {
            // The desired velocity is proportional to her offset from a point bobbing 1.5 m around
            // the duel spot, so she is pulled back like a spring.
            Steer(e, (DuelPoint + Vector3.Up * MathF.Sin(e.Anim * 0.8f) * 1.5f - e.Position) * 0.8f,
                6f, dt);
            Face(e, aim);
            return;
        }

        e.Cooldown -= dt;
        // A positive Timer is the stagger from a hit: she coasts on damped velocity and does not
        // cast.
        if (e.Timer > 0)
        {
            e.Timer -= dt;
            Steer(e, e.Velocity * 0.9f, 20f, dt);
            Face(e, aim);
            return;
        }

        // Escalating: a faster circle and more frequent hexes every phase.
        float pace = plan.Speed * (1 + PhaseSpeedUp * duelPhase) * (e.Shaken ? WardDash : 1f);
        // Her circling direction reverses with each hit landed.
        float towards = SorceressHits % 2 == 0 ? 1 : -1;
        // The angle advances by pace over radius, so the linear speed around the circle matches
        // pace.
        e.Orbit += towards * dt * pace / plan.Radius;
        var at = DuelPoint + new Vector3(MathF.Cos(e.Orbit) * plan.Radius,
            MathF.Sin(e.Anim * 0.5f) * 8f,
            MathF.Sin(e.Orbit) * plan.Radius);
        Steer(e, Toward(e.Position, at) * pace, 24f, dt);
        Face(e, aim);

        // No hexes while she is shaken or after the mission has ended.
        if (e.Shaken || State != MissionState.Active) return;

        hexTimer -= dt;
        if (hexTimer <= 0)
        {
            // She aims a little ahead of where the carpet is flying.
            var player = Flight.Player;
            // The lead point is where the carpet would be in 0.6 s at its current speed and
            // heading.
            var lead = aim + player.Forward * player.Speed * 0.6f;
            // The hex starts 2.5 m out from her toward that lead point.
            var aimedAt = e.Position + Toward(e.Position, lead) * 2.5f;
            Hexes.Add(new Hex(aimedAt,
                Toward(e.Position, lead) * HexSpeed));
            Raise(GameEvent.HexCast);
            // With a BoltInterval of 3 s, phase 2 casts every 1.8 s.
            hexTimer = plan.BoltInterval * (1f - PhaseCastFaster * duelPhase);
        }
    }

    /// <summary>
    /// Uses the same yaw convention as Steer, turned to face a point instead of the way of travel.
    /// </summary>
    private static void Face(Enemy e, Vector3 at)
    {
        e.Yaw = MathF.Atan2(-(at.X - e.Position.X), -(at.Z - e.Position.Z));
    }

    /// <summary>
    /// Reached from HitEnemy. Enough hits free her; fewer stagger her and may move her into a new
    /// phase.
    /// </summary>
    private void HitSorceress(Enemy e, Gust g)
    {
        var plan = Definition.Duel;
        SorceressHits++;
        if (SorceressHits >= plan.Hits)
        {
            Free(e);
        }
        else
        {
            // Reeling, not beaten: give her a moment.
            e.Timer = DuelStagger;
            e.Cooldown = WardSeconds;
            e.Velocity = Vector3.Normalize(g.Velocity) * 14f + Vector3.Up * 4f;
            Raise(GameEvent.SorceressHit);

            // Each new phase calls in her allies.
            int phase = Math.Min(plan.Calls.Length - 1, SorceressHits * 3 / plan.Hits);
            if (phase != duelPhase)
            {
                duelPhase = phase;
                Summon(e, plan.Calls[phase]);
            }
        }
    }

    /// <summary>
    /// Spawns count thieves 25 m from her on random bearings and about 7.5 m higher, at least 6 m
    /// above obstacles. Unlike the nymph Summon, this one takes the caller and a count.
    /// </summary>
    private void Summon(Enemy e, int count)
    {
        if (count <= 0) return;
        for (int i = 0; i < count; i++)
        {
            float bearing = rng.NextSingle() * MathF.PI * 2;
            var at = e.Position + new Vector3(MathF.Cos(bearing), 0.3f, MathF.Sin(bearing)) * SummonSpread;
            at.Y = MathF.Max(at.Y, World.ObstacleTop(at.X, at.Z, 3f) + 6f);
            Enemies.Add(new Enemy(EnemyKind.Thief, at));
        }
        Raise(GameEvent.ThiefIncoming);
    }

    private void Free(Enemy e)
    {
        SorceressFreed = true;
        Dueling = false;
        // A float.MaxValue cooldown keeps her inert after release, as before the duel.
        e.Cooldown = float.MaxValue;
        e.Velocity = Vector3.Zero;
        // Dropping live hexes spares the carpet any hit after the win.
        Hexes.Clear();

        // Her allies scatter; the duel is done.
        foreach (var other in Enemies)
        {
            if (other == e || other.State == EnemyState.Knocked) continue;
            other.State = EnemyState.Flee;
            other.Timer = FleeSeconds;
        }
        Raise(GameEvent.SorceressFreed);
    }

    /// <summary>
    /// Steers each hex toward the carpet, then checks whether it hit the carpet, was broken by a
    /// gust or flew into an obstacle.
    /// </summary>
    private void UpdateHexes(float dt)
    {
        var plan = Definition.Duel;
        var at = Flight.Player.Position + Vector3.Up;

        foreach (var hex in Hexes)
        {
            hex.Age += dt;
            // A hex is slow and curves towards the carpet.
            var toward = Toward(hex.Position, at);
            // Blends the heading toward the carpet by HexTurn times dt: about 1.5 percent of the
            // difference per frame at 60 fps. Speed is then reset to HexSpeed.
            var turned = Vector3.Normalize(Vector3.Normalize(hex.Velocity) +
                (toward - Vector3.Normalize(hex.Velocity)) * MathF.Min(1f, HexTurn * dt));
            hex.Velocity = turned * HexSpeed;
            hex.Position += hex.Velocity * dt;

            // A hit spends the hex and costs HexDamage; continue skips the gust check for it.
            if (Vector3.Distance(hex.Position, at) < HexHitRadius)
            {
                hex.Age = HexLife;
                Damage(HexDamage, plan.LostReason);
                continue;
            }

            // A gust breaks it.
            foreach (var g in Gusts)
            {
                // Gusts already spent this frame cannot break a hex.
                if (g.Age >= GustLife) continue;
                if (Vector3.Distance(g.Position, hex.Position) < HexGustRadius)
                {
                    hex.Age = HexLife;
                    // Both are spent, and the break stops at the first gust that reaches the hex.
                    g.Age = GustLife;
                    Raise(GameEvent.HexBroken);
                    break;
                }
            }
            // Hexes that drop into terrain or obstacles are spent too.
            if (hex.Position.Y < World.ObstacleTop(hex.Position.X, hex.Position.Z, 0))
                hex.Age = HexLife;
        }
        // Spent hexes are removed after the loop, as with gusts.
        Hexes.RemoveAll(h => h.Age >= HexLife);
    }

    // --- Portals ------------------------------------------------------------

    public const float PortalOpenSeconds = 1.4f;
    public const float PortalCloseSeconds = 3f;
    // Seconds after arriving through a portal during which the controls are ignored.
    public const float ArrivalCoastSeconds = 2.2f;
    /// <summary>
    /// The speed the carpet is set to when it comes out of an arrival portal.
    /// </summary>
    private const float ArrivalSpeed = 18f;
    /// <summary>
    /// Entry distance for both the mission portal and the escape exits, measured from one metre
    /// above the carpet.
    /// </summary>
    public const float PortalRadius = 6f;
    // How far ahead a portal opens for each metre/second of speed.
    private const float PortalLeadPerSpeed = 2.5f;

    // The portal the carpet came out of, closing behind it.
    public Portal Arrival { get; private set; }

    // Every portal that is open to fly into right now.
    public IEnumerable<Portal> Portals =>
        new[] { Portal, Arrival, EscapePortal }.OfType<Portal>().Concat(exits)
            .Where(p => p.Open > 0);

    /// <summary>
    /// Reset by Arrive. Update compares it with ArrivalCoastSeconds to ignore input after a portal
    /// arrival.
    /// </summary>
    public float SinceArrival { get; private set; }

    /// <summary>
    /// Sets the carpet to ArrivalSpeed and places a closing portal 7 m behind it and 1 m up, facing
    /// the carpet's yaw, as if it had just flown out.
    /// </summary>
    private void Arrive()
    {
        SinceArrival = 0f;
        var player = Flight.Player;
        player.Speed = ArrivalSpeed;   // out of the mouth at speed
        Arrival = new Portal(
            player.Position + Vector3.Up - player.Forward * 7f, player.Yaw,
            Ending.Delivered) { Closing = true };
    }

    // --- Encounters ---------------------------------------------------------
    // A nymph can turn up once the cargo is carried, and offer to trade it for a
    // quieter way home. The choice stops time; the engine freezes beneath it.

    private const float NymphArriveSeconds = 2.4f, NymphFormSeconds = 1.6f, NymphLeaveSeconds = 1.8f;
    // Where she settles in front of the carpet, and how far off she streaks in from.
    private const float NymphDistance = 9f, NymphDrop = 1.25f, NymphStreakDistance = 260f;
    /// <summary>
    /// How long fleeing enemies run before they are marked Gone.
    /// </summary>
    private const float FleeSeconds = 6f;

    public Nymph Nymph { get; private set; }
    /// <summary>
    /// The one exit portal opened by OpenPortal for a delivery, a caught fugitive, a won defence or
    /// the bargain.
    /// </summary>
    public Portal Portal { get; private set; }
    public bool EnteredPortal { get; private set; }
    public float SincePortal { get; private set; }
    /// <summary>
    /// The player's choice is taken only while the nymph is offering.
    /// </summary>
    public bool AwaitingChoice => Nymph?.Phase == NymphPhase.Offering;

    // True while an encounter owns the moment: everything else waits.
    private bool UpdateEncounter(float dt)
    {
        // She turns up once the cargo has come far enough along the route.
        if (Nymph == null && Definition.Nymph is { } plan
            && State == MissionState.Active && Carrying
            && RouteProgress >= plan.RouteProgress)
            Summon();

        // Summon runs only once per session, because it waits for Nymph to be null, Active, cargo
        // aboard and enough route progress.
        var n = Nymph;
        if (n == null) return false;

        // Timer counts the time spent in the current phase; Enter resets it.
        n.Anim += dt;
        n.Timer += dt;
        switch (n.Phase)
        {
            // Smoothstep carries her from her start to her spot over 2.4 s, arcing up to 30 m
            // above the straight line at the midpoint.
            case NymphPhase.Arriving:
                var blend = MathHelper.SmoothStep(0, 1, MathF.Min(1, n.Timer / NymphArriveSeconds));
                n.Position = Vector3.Lerp(n.From, n.Spot, blend)
                           + Vector3.Up * MathF.Sin(blend * MathF.PI) * 30f;
                if (n.Timer >= NymphArriveSeconds) Enter(n, NymphPhase.Forming);
                break;
            case NymphPhase.Forming:
                // Her form fades in over NymphFormSeconds, then she starts offering.
                n.Form = MathHelper.SmoothStep(0, 1, MathF.Min(1, n.Timer / NymphFormSeconds));
                if (n.Timer >= NymphFormSeconds) Enter(n, NymphPhase.Offering);
                break;
            case NymphPhase.Leaving:
                // She fades out in the first 40 percent of leaving, about 0.72 s, while rising
                // faster each frame.
                n.Form = MathF.Max(0, 1 - n.Timer / (NymphLeaveSeconds * 0.4f));
                n.Position += Vector3.Up * (n.Timer * 60f) * dt;   // drifting off is the tell
                if (n.Timer >= NymphLeaveSeconds) Enter(n, NymphPhase.Gone);
                break;
            case NymphPhase.Guiding:
                // She waits beside the portal.
                if (Portal != null)
                {
                    // With the yaw convention used for steering, this is the portal's sideways
                    // axis. She settles 9 m to that side and 1 m below the portal's centre.
                    var across = new Vector3(MathF.Cos(Portal.Yaw), 0, -MathF.Sin(Portal.Yaw));
                    var goal = Portal.Position + across * 9f
                        - Vector3.Up * 1f;
                    n.Position = Vector3.Lerp(n.Position, goal, MathF.Min(1, dt * 1.5f));
                    n.Yaw = Portal.Yaw;
                }
                break;
        }

        // Whatever the nymph reports decides whether Update skips the rest of this frame.
        return n.StopsTime;
    }

    /// <summary>
    /// Every phase change restarts the phase timer that the switch above measures against.
    /// </summary>
    private static void Enter(Nymph n, NymphPhase phase)
    {
        n.Phase = phase;
        n.Timer = 0;
    }

    /// <summary>
    /// Places her spot 9 m ahead of the eye horizontally and 1.25 m below it. Her streak starts 260
    /// m ahead, 120 m to the side and 90 m up.
    /// </summary>
    private void Summon()
    {
        var player = Flight.Player;
        var look = player.Look;
        var ahead = Vector3.Normalize(new Vector3(look.X, 0, look.Z));
        var spot = player.Eye + ahead * NymphDistance - Vector3.Up * NymphDrop;
        var side = new Vector3(-ahead.Z, 0, ahead.X);
        var from = spot + ahead * NymphStreakDistance + side * 120f
                 + Vector3.Up * 90f;
        // Atan2 of the plain ahead vector is opposite to the steering convention, so she faces
        // back toward the carpet.
        Nymph = new Nymph(from, spot, MathF.Atan2(ahead.X, ahead.Z));
        Raise(GameEvent.NymphAppears);
    }

    public void Choose(bool give)
    {
        // Ignored unless she is offering, so repeated or late calls do nothing.
        if (!AwaitingChoice || Nymph is not { } n) return;

        // Refusing sends her away; the cargo and enemies are untouched.
        if (!give)
        {
            Enter(n, NymphPhase.Leaving);
            Raise(GameEvent.BargainRefused);
            return;
        }

        Carrying = false;
        HoverProgress = 0f;
        Zone = ZoneStatus.Away;
        // Jumping the index to the end marks every hover objective done, so Current returns null
        // for a plain delivery mission.
        ObjectiveIndex = Definition.Objectives.Length;

        // The nymph takes the cargo, and the pursuers give up.
        foreach (var e in Enemies)
        {
            // Every enemy not already knocked down flees, raiders included.
            if (e.State == EnemyState.Knocked) continue;
            e.State = EnemyState.Flee;
            e.Timer = FleeSeconds;
        }

        Enter(n, NymphPhase.Guiding);
        Raise(GameEvent.BargainAccepted);
        // The GaveAway ending makes Finish drop the time bonus and cap the stars.
        OpenPortal(Ending.GaveAway, 40f);
    }

    private void OpenPortal(Ending ending, float ahead)
    {
        var player = Flight.Player;
        // The lead grows with speed: 40 m plus 20 m/s times 2.5 puts the portal 90 m ahead.
        var spot = player.Position + player.Forward * (ahead + player.Speed * PortalLeadPerSpeed);
        // The portal sits at least 6 m above the carpet and at least 10 m above the tallest
        // obstacle within 12 m.
        spot.Y = MathF.Max(player.Position.Y + 6f,
            HighestAround(new Vector2(spot.X, spot.Z), 12f) + 6f + 4f);
        Portal = new Portal(spot, player.Yaw, ending);
        Raise(GameEvent.PortalOpened);
    }

    private void UpdatePortal(float dt)
    {
        if (Portal == null) return;
        Portal.Age += dt;
        var player = Flight.Player.Position + Vector3.Up;
        bool fullyOpen = Portal.Open >= 1f;
        // Entry counts only once the portal is fully open and within PortalRadius. Finish moves
        // the mission out of Active, so Update stops calling this afterwards.
        if (fullyOpen && Vector3.Distance(player, Portal.Position) < PortalRadius)
        {
            EnteredPortal = true;
            Raise(GameEvent.PortalEntered);
            Finish(Portal.Ending);
        }
    }

    // Away from the carpet and upward, until it is gone.
    private void Flee(Enemy e, float dt)
    {
        // Flies away from the carpet and upward at 35 m/s; marking it Gone at the end of the timer
        // lets UpdateEnemies remove it.
        var player = Flight.Player.Position + Vector3.Up;
        var away = Toward(player, e.Position) + Vector3.Up * 0.5f;
        Steer(e, away * 35f, 25f, dt);
        e.Timer -= dt;
        if (e.Timer <= 0) e.Gone = true;
    }

    // --- Enemies ------------------------------------------------------------

    private const float ThiefDamage = 15f, VultureDamage = 8f;
    private const float GrabRange = 3.5f, PeckRange = 2.6f;
    /// <summary>
    /// ThiefTopSpeed caps a thief's pursuit speed; VultureDiveSpeed is a vulture's speed in a dive.
    /// </summary>
    private const float ThiefTopSpeed = 47f, VultureDiveSpeed = 32f;
    // A gust bends towards an enemy within this cone (radians) and range.
    private const float HomingCone = 0.6f, HomingRange = 260f, HomingTurn = 3f;
    private const float GustHitRadius = 4f;
    /// <summary>
    /// Non-raiding enemies farther than this from the carpet are marked Gone.
    /// </summary>
    private const float DespawnRange = 1000f;
    // How close gulls must fly together for one gust to knock them all.
    private const float FlockScatter = 9f;

    /// <summary>
    /// Countdown to the next ordinary thief spawn; primed with ThiefFirstDelay whenever the carpet
    /// becomes hunted or loops.
    /// </summary>
    private float thiefTimer;

    /// <summary>
    /// Spawns new enemies, runs each one by its kind or state, and removes the Gone ones.
    /// </summary>
    private void UpdateEnemies(float dt)
    {
        // Ordinary spawning stops during a duel, where only her summons add thieves.
        if (State == MissionState.Active && Hunted && !Dueling)
            SpawnEnemies(dt);

        foreach (var e in Enemies)
        {
            e.Anim += dt;
            // The sorceress is matched by kind before any state. The Knocked, Flee and Raid states
            // then come before the other kinds, and anything left falls to Vulture.
            if (e.Kind == EnemyKind.Sorceress) RunSorceress(e, dt);
            else if (e.State == EnemyState.Knocked) Tumble(e, dt);
            else if (e.State == EnemyState.Flee) Flee(e, dt);
            else if (e.State == EnemyState.Raid) Raid(e, dt);
            else if (e.Kind == EnemyKind.Fugitive) RunFugitive(e, dt);
            else if (e.Kind == EnemyKind.Thief) Thief(e, dt);
            else Vulture(e, dt);

            // Raiders are exempt from the distance despawn until they are knocked down or flee.
            bool raiding = e.Raider && e.State != EnemyState.Knocked && e.State != EnemyState.Flee;
            if (!raiding && Vector3.Distance(e.Position, Flight.Player.Position) > DespawnRange)
                e.Gone = true;
        }
        // Removal happens after the loop so the foreach is not disturbed.
        Enemies.RemoveAll(e => e.Gone);
    }

    /// <summary>
    /// Keeps thieves coming on a timer and vultures rising near their nest, both capped by the
    /// enemy plan.
    /// </summary>
    private void SpawnEnemies(float dt)
    {
        var plan = Definition.Enemies;
        var player = Flight.Player;

        // Thieves swoop down from above on the flanks.
        thiefTimer -= dt;
        // The thief cap moves from start to end with route progress. From 1 to 4 at progress 0.5
        // gives 2.5, which MathF.Round takes to 2.
        int thieves = (int)MathF.Round(MathHelper.Lerp(plan.MaxThievesStart, plan.MaxThievesEnd, RouteProgress));
        // When the cap is already reached, another check is made in 3 s instead of waiting the
        // full interval.
        if (thiefTimer <= 0)
        {
            if (Enemies.Count(e => e.Kind == EnemyKind.Thief && e.State != EnemyState.Knocked) < thieves)
            {
                // The bearing is 0.7 to 1.9 rad to the left or right of the carpet's yaw, and the
                // thief appears 220 m out that way and 8 to 20 m higher.
                float bearing = player.Yaw + (rng.Next(2) == 0 ? -1 : 1) * (0.7f + rng.NextSingle() * 1.2f);
                var offset = new Vector3(-MathF.Sin(bearing), 0f, -MathF.Cos(bearing)) * 220f
                    + Vector3.Up * (8f + rng.NextSingle() * 12f);
                var at = player.Position + offset;
                // Lifted to at least 6 m above obstacles so it does not appear inside one.
                at.Y = MathF.Max(at.Y, World.ObstacleTop(at.X, at.Z, 3f) + 6f);
                Enemies.Add(new Enemy(EnemyKind.Thief, at));
                Raise(GameEvent.ThiefIncoming);
                thiefTimer = plan.ThiefInterval;
            }
            else thiefTimer = 3f;
        }

        // Vultures boil up out of the nest.
        var nest = new Vector3(plan.VultureNest.X, 0f, plan.VultureNest.Y);
        var flat = new Vector3(player.Position.X, 0f, player.Position.Z);
        // One vulture spawns per frame while the carpet is within VultureRange of the nest
        // horizontally and fewer than the cap are airborne.
        if (Vector3.Distance(flat, nest) < plan.VultureRange &&
            Enemies.Count(e => e.Kind == EnemyKind.Vulture && e.State != EnemyState.Knocked) < plan.Vultures)
        {
            // Its home lies 35 to 75 percent of the way from the carpet to the nest, jittered up
            // to 80 m each way, and 45 to 60 m above the surface.
            var around = Vector3.Lerp(flat, nest, 0.35f + rng.NextSingle() * 0.4f)
                + new Vector3(rng.NextSingle() * 160 - 80, 0, rng.NextSingle() * 160 - 80);
            var at = new Vector3(around.X, World.SurfaceHeight(around.X, around.Z) + 45f + rng.NextSingle() * 15f, around.Z);
            // It starts 30 m off its home, with a random orbit and a 2 to 5 s wait before it can
            // dive.
            var vulture = new Enemy(EnemyKind.Vulture, at + new Vector3(30f, 0f, 0f))
            {
                Home = at,
                Orbit = rng.NextSingle() * MathF.PI * 2,
                OrbitRadius = 25f + rng.NextSingle() * 20f,
                Cooldown = 2f + rng.NextSingle() * 3f,
            };
            Enemies.Add(vulture);
        }
    }

    /// <summary>
    /// Approach chases the carpet until within GrabRange; any other state backs off until its timer
    /// runs out.
    /// </summary>
    private void Thief(Enemy e, float dt)
    {
        var player = Flight.Player;
        var target = player.Position + Vector3.Up;

        if (e.State == EnemyState.Approach)
        {
            // Aims 2 m ahead of the carpet at the carpet's speed plus 9, clamped between 16 and 47
            // m/s.
            var pursue = Toward(e.Position, target + player.Forward * 2f) * MathHelper.Clamp(player.Speed + 9f, 16f, ThiefTopSpeed);
            Steer(e, pursue, 22f, dt);
            if (Vector3.Distance(e.Position, target) < GrabRange)
            {
                Damage(ThiefDamage, "The robbers made off with the " + CargoName + ".");
                // Read after Damage: if the mission now stands failed with cargo aboard, this
                // thief takes the cargo.
                bool grabbed = State == MissionState.Failed && Carrying;
                if (grabbed)
                {
                    Carrying = false;
                    e.HasCargo = true;
                }
                // During a duel or after a grab it flees for good; otherwise it retreats for 5 s
                // and comes again.
                e.State = Dueling || grabbed ? EnemyState.Flee : EnemyState.Retreat;
                e.Timer = Dueling || grabbed ? FleeSeconds : 5f;
                // The knock away from the carpet stops it grabbing again on the next frame.
                e.Velocity += Toward(target, e.Position) * 12f;
            }
        }
        else
        {
            // Retreats away from the carpet and upward at 30 m/s until Timer runs out, then
            // approaches again.
            Steer(e, (Toward(target, e.Position) + Vector3.Up * 0.4f) * 30f, 18f, dt);
            e.Timer -= dt;
            if (e.Timer <= 0) e.State = EnemyState.Approach;
        }
    }

    /// <summary>
    /// Circles its home until it can dive, dives for up to 6 s, then returns to circling.
    /// </summary>
    private void Vulture(Enemy e, float dt)
    {
        var player = Flight.Player;
        var target = player.Position + Vector3.Up;
        e.Cooldown -= dt;

        if (e.State == EnemyState.Circle)
        {
            // Circles at 0.35 rad/s around home, bobbing 6 m.
            e.Orbit += dt * 0.35f;
            var around = e.Home + new Vector3(MathF.Cos(e.Orbit) * e.OrbitRadius,
                MathF.Sin(e.Anim * 0.4f) * 6f, MathF.Sin(e.Orbit) * e.OrbitRadius);
            Steer(e, Toward(e.Position, around) * 15f, 10f, dt);
            // A dive starts only when the carpet is Hunted, the cooldown has run out and the
            // carpet is within 150 m.
            if (Hunted && e.Cooldown <= 0 && Vector3.Distance(e.Position, target) < 150f)
            {
                e.State = EnemyState.Dive;
                e.Timer = 6f;
            }
        }
        else
        {
            Steer(e, Toward(e.Position, target) * VultureDiveSpeed, 30f, dt);
            e.Timer -= dt;
            // A peck costs VultureDamage, bounces the vulture up and away, and grounds it for 9 s
            // before the next dive.
            if (Vector3.Distance(e.Position, target) < PeckRange)
            {
                Damage(VultureDamage, "The vultures tore the " + CargoName + " apart.");
                e.State = EnemyState.Circle;
                e.Cooldown = 9f;
                e.Velocity = Vector3.Up * 12f + Toward(target, e.Position) * 10f;
            }
            else if (e.Timer <= 0)
            {
                // A dive that misses for its full 6 s rests only 4 s.
                e.State = EnemyState.Circle;
                e.Cooldown = 4f;
            }
        }
    }

    /// <summary>
    /// Falls under 15 m/s² gravity and is Gone after its 3 s from Knock or on dropping below the
    /// surface.
    /// </summary>
    private void Tumble(Enemy e, float dt)
    {
        e.Velocity.Y -= 15f * dt;
        e.Position += e.Velocity * dt;
        e.Timer -= dt;
        if (e.Timer <= 0 || e.Position.Y < World.SurfaceHeight(e.Position.X, e.Position.Z))
            e.Gone = true;
    }

    /// <summary>
    /// Moves an enemy toward a desired velocity, changing it by at most accel times dt per frame.
    /// At 26 m/s² and 60 fps that is about 0.43 m/s per frame.
    /// </summary>
    private void Steer(Enemy e, Vector3 desired, float accel, float dt)
    {
        var delta = desired - e.Velocity;
        float max = accel * dt;
        if (delta.LengthSquared() > max * max) delta = Vector3.Normalize(delta) * max;
        e.Velocity += delta;
        e.Position += e.Velocity * dt;

        // Keep clear of the ground and of anything standing on it.
        float floor = World.FloorUnder(e.Position.X, e.Position.Z, 3f, e.Position.Y) + 2.5f;
        // The floor is 2.5 m above whatever FloorUnder reports, so enemies skim over terrain and
        // obstacles rather than passing through.
        if (e.Position.Y < floor)
        {
            e.Position.Y = floor;
            // Downward speed is dropped on contact, so an enemy cannot keep pushing into the
            // floor.
            e.Velocity.Y = MathF.Max(0, e.Velocity.Y);
        }
        // Yaw follows horizontal velocity only above about 0.7 m/s, so a nearly still enemy keeps
        // its last facing.
        if (e.Velocity.X * e.Velocity.X + e.Velocity.Z * e.Velocity.Z > 0.5f)
            e.Yaw = MathF.Atan2(-e.Velocity.X, -e.Velocity.Z);
    }

    // A gust with lock-on: if an enemy is nearly ahead of the shot, the
    // bearing turns towards it.
    private void Home(Gust g, float dt)
    {
        // Finds the nearest eligible enemy within HomingRange and HomingCone of the gust's
        // heading, then turns part way toward it while keeping its speed.
        float speed = g.Velocity.Length();
        var heading = g.Velocity / speed;
        Enemy best = null;
        float bestRange = HomingRange;
        foreach (var e in Enemies)
        {
            // Knocked, fleeing and shaken enemies are never homed on.
            if (e.State == EnemyState.Knocked || e.State == EnemyState.Flee || e.Shaken) continue;
            var to = e.Position - g.Position;
            float dist = to.Length();
            // bestRange shrinks to each accepted distance, so later candidates must be closer; the
            // clamp keeps Acos in range against rounding.
            if (dist >= bestRange ||
                MathF.Acos(MathHelper.Clamp(Vector3.Dot(to / dist, heading), -1, 1)) >= HomingCone)
                continue;
            best = e;
            bestRange = dist;
        }
        if (best == null) return;
        var want = Vector3.Normalize(best.Position - g.Position);
        var turned = Vector3.Normalize(heading
            + (want - heading) * MathF.Min(1, HomingTurn * dt));
        g.Velocity = turned * speed;
    }

    // Whether a gust reached anything.
    private bool HitEnemy(Gust g)
    {
        // The first enemy in list order within reach takes the whole gust.
        foreach (var e in Enemies)
        {
            if (e.State == EnemyState.Knocked || e.State == EnemyState.Flee || e.Shaken) continue;
            // Reach is 6 m for brutes, 6.4 m for the sorceress and 4 m for everyone else.
            float reach = GustHitRadius * (e.Kind == EnemyKind.Brute ? 1.5f
                : e.Kind == EnemyKind.Sorceress ? 1.6f : 1f);
            if (Vector3.Distance(e.Position, g.Position) > reach) continue;
            if (e.Kind == EnemyKind.Fugitive) { HitFugitive(e, g); return true; }
            if (e.Kind == EnemyKind.Sorceress) { HitSorceress(e, g); return true; }
            // Hits is incremented in the test, so a brute's first gust only drives it back and the
            // second knocks it down.
            if (e.Kind == EnemyKind.Brute && ++e.Hits < BruteHits)
            {
                // Two to put down: driven back, not beaten.
                e.Velocity = Vector3.Normalize(g.Velocity) * 14f + Vector3.Up * 4f;
                Raise(GameEvent.BruteStaggered);
                return true;
            }
            Knock(e, g);
            // Gulls within FlockScatter of the knocked one go down with it, each counted as
            // downed.
            if (e.Kind == EnemyKind.Gull)
            {
                foreach (var other in Enemies)
                    if (other != e && other.Kind == EnemyKind.Gull &&
                        other.State != EnemyState.Knocked && Vector3.Distance(other.Position, e.Position) < FlockScatter)
                        Knock(other, g);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Shared by every kill. It tumbles for 3 s, launched along the gust at 25 m/s and 8 m/s up,
    /// and each call adds to EnemiesDowned.
    /// </summary>
    private void Knock(Enemy e, Gust g)
    {
        e.State = EnemyState.Knocked;
        e.Timer = 3f;
        e.Velocity = Vector3.Normalize(g.Velocity) * 25f + Vector3.Up * 8f;
        EnemiesDowned++;
        Raise(GameEvent.EnemyDown);
    }

    /// <summary>
    /// Returns zero for nearly coincident points rather than normalising a zero-length vector.
    /// </summary>
    private static Vector3 Toward(Vector3 from, Vector3 to)
    {
        var d = to - from;
        return d.LengthSquared() < 1e-6f ? Vector3.Zero : Vector3.Normalize(d);
    }

    // The portals the mission itself opened -- the true one and the ones that
    // only look like it.
    public IReadOnlyList<Portal> Exits => exits;

    /// <summary>
    /// How many false exits the carpet has flown through.
    /// </summary>
    public int Loops { get; private set; }

    // Whether enemies are after the carpet: while it carries cargo, or during
    // an escape, an unfinished chase or a duel.
    public bool Hunted => Carrying || ((Definition.Survival != null
        || (Definition.Chase != null && !ThiefCaught) || Dueling) && State == MissionState.Active);

    /// <summary>
    /// Places one exit per bearing on the ring around the survival centre and picks one at random
    /// as the true exit.
    /// </summary>
    private void OpenExits()
    {
        var s = Definition.Survival;
        exits.Clear();
        int trueIndex = rng.Next(s.Bearings.Length);
        for (int i = 0; i < s.Bearings.Length; i++)
        {
            float b = s.Bearings[i];
            var ground = s.Center + new Vector2(MathF.Sin(b), -MathF.Cos(b)) * s.Ring;
            // Starts from the direction of the mission start.
            var heading = Definition.Start - ground;   // lined up for the pilot's return
            // Atan2 of the negated heading faces the start under the steering yaw convention;
            // adding π turns the portal half a circle from that.
            float yaw = MathF.Atan2(-heading.X, -heading.Y) + MathF.PI;
            var at = new Vector3(ground.X, World.Height(ground.X, ground.Y) + s.Lift, ground.Y);
            // Exits start with their age at PortalOpenSeconds.
            exits.Add(new Portal(at, yaw, Ending.Delivered)
            { True = i == trueIndex, Age = PortalOpenSeconds });
        }
    }

    /// <summary>
    /// Checks the exits in order, and the first one within PortalRadius acts; unlike UpdatePortal,
    /// there is no open check here.
    /// </summary>
    private void UpdateExits(float dt)
    {
        var at = Flight.Player.Position + Vector3.Up;
        foreach (var p in exits)
        {
            p.Age += dt;
            if (Vector3.Distance(at, p.Position) > PortalRadius) continue;
            // The true exit finishes the mission; a false one loops back to the start.
            if (p.True)
            {
                EnteredPortal = true;
                Raise(GameEvent.PortalEntered);
                Finish(Ending.Delivered);
            }
            else Loop();
            return;
        }
    }

    /// <summary>
    /// Sends the carpet back to the mission start. Enemies and gusts are cleared, the thief spawner
    /// is primed and the exits are rebuilt with a newly chosen true one.
    /// </summary>
    private void Loop()
    {
        Loops++;
        var player = Flight.Player;
        player.Position = new Vector3(Definition.Start.X,
            World.SurfaceHeight(Definition.Start.X, Definition.Start.Y) + Definition.StartAltitude,
            Definition.Start.Y);
        player.Yaw = Definition.StartYaw;
        player.VerticalSpeed = 0f;
        // Clearing every enemy also drops anything that was mid-attack when the loop hit.
        Enemies.Clear();
        Gusts.Clear();
        thiefTimer = Definition.Enemies.ThiefFirstDelay;
        OpenExits();
        Raise(GameEvent.FalsePortal);
        // Arrive sets the carpet to ArrivalSpeed and opens a closing portal behind it.
        Arrive();   // back out through a portal
    }
}
