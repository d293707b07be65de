using BravoTra.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SkyCarpet.Audio;
using SkyCarpet.Game;
using SkyCarpet.Licensing;
using SkyCarpet.Rendering;

namespace SkyCarpet;

/// <summary>The MonoGame game: rides the carpet through the missions.</summary>
public sealed class SkyCarpetGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// The same seed rebuilds each region's world and sky, so a region looks the same every time it
    /// is switched to.
    /// </summary>
    const int Seed = 1337;
    const float FieldOfViewDeg = 60f;
    /// <summary>
    /// Used twice: the share of the carpet's bank shown as view roll, and in Showcase the fraction
    /// of the orbit's height the view aims at.
    /// </summary>
    const float HeadRollShare = 0.35f;
    const float MouseSensitivity = 0.004f;
    readonly GraphicsDeviceManager graphics;
    const float DemoRestartDelay = 5f;
    const float DemoChoiceDelay = 5f;
    /// <summary>
    /// Assigned in LoadContent before the first Update or Draw; the same holds for the renderers
    /// below.
    /// </summary>
    MissionSession session = null!;
    MissionBest best;
    bool newBest;
    float animTime;
    float demoTimer;
    int demoFlights;
    bool selecting;
    int selected;
    bool splash;
    float splashAge;
    float tourTimer;
    /// <summary>The mission the preview fades over to next, or null when none is waiting.</summary>
    int? pendingPreview;
    /// <summary>How far round its orbit the showcase has turned, in radians.</summary>
    float showcaseAngle;
    const float TourSeconds = 14f;
    const float PreviewFadeOut = 0.3f;
    const float PreviewFadeIn = 1.4f;
    const float ShowcaseSpeed = 7f;
    /// <summary>How far the preview has faded out: 1 hides it, 0 shows it whole.</summary>
    float previewFade = 1f;
    // The best results, loaded whenever the list or the title opens.
    Dictionary<string, MissionBest> bests = [];
    WorldShader worldShader = null!;
    ChunkStreamer streamer = null!;
    SkyDome sky = null!;
    CarpetRenderer carpet = null!;
    EntityRenderer entities = null!;
    SunShadows shadows = null!;
    FarField farField = null!;
    CloudRenderer clouds = null!;
    StormRenderer storm = null!;
    PostProcess post = null!;
    Hud hud = null!;
    GameSounds sounds = null!;
    readonly Rumble rumble = new();
    KeyboardState prevKeys;
    MouseState prevMouse;
    GamePadState prevPad;
    bool holdPadFire;
    bool paused;
    int pauseChoice;
    Atmosphere atmosphere = Atmosphere.Day;
    /// <summary>
    /// Only a starting world; the first NewSession switches region when its mission lies elsewhere.
    /// </summary>
    World world = World.Create(Region.Egypt, Seed);
    readonly RasterizerState worldRaster = new() { CullMode = CullMode.CullClockwiseFace, MultiSampleAntiAlias = true };
    bool holdFire; // so a click on the paused menu does not also open the fire
    GameSettings settings = GameSettings.Load();
    float fps;
    float fpsTimer;
    int fpsFrames;
    /// <summary>How far down the screen the list's showcase keeps its orbit's centre: 0.5 is the middle.</summary>
    const float ShowcaseLowFrame = 0.8f;
    FlightGuide? guide;
    bool helpWanted = true;
    /// <summary>The externally hosted legal pages; the third-party notices ride with the game instead.</summary>
    const string GuideUrl = "https://carpet-studio.example/skycarpet/guide/";
    const string PrivacyUrl = "https://carpet-studio.example/skycarpet/privacy.html";
    const string LicenseUrl = "https://carpet-studio.example/skycarpet/license/";
    /// <summary>
    /// Written by the background send task and read on the game thread, hence volatile.
    /// </summary>
    volatile bool sendingLogs;
    volatile string? logsOutcome;
    bool reportingStarted;
    bool controlsOpen;
    int controlsChoice;
    /// <summary>The action waiting for its new key, or null.</summary>
    BindAction? rebinding;
    string? controlsNote;
    bool settingsOpen;
    int settingsChoice;
    /// <summary>The game's own search after a free update, switched on and off from its settings screen.</summary>
    UpdateCheck? updates;
    Licence licence = null!;
    bool buying;
    KeyEntry? keyEntry;
    float backspaceWait;
    /// <summary>How long a held Backspace waits before it starts deleting fast.</summary>
    const float BackspaceDelay = 0.45f;
    /// <summary>How long between keys while Backspace stays held: fast enough to clear a key, slow enough to stop.</summary>
    const float BackspaceRepeat = 0.05f;
    /// <summary>How fast the right stick turns the carpet, in radians a second at full tilt.</summary>
    const float StickLookRate = 2.4f;
    /// <summary>How far a thumb stick must move before it counts as holding the controller.</summary>
    const float PadWakeThreshold = 0.3f;

    /// <summary>Run the whole game itself, on autopilot.</summary>
    public bool Demo { get; init; }
    /// <summary>The mission (0-based, in story order) a demo begins on instead of the first.</summary>
    public int DemoMission { get; init; }
    /// <summary>Treat this PC as running the free demo, so a test build can be seen offering the full game.</summary>
    public bool SimulatedTrial { get; init; }
    /// <summary>Where the update check looks.</summary>
    public string? UpdateService { get; init; }
    /// <summary>The service the licence is checked with.</summary>
    public string LicenceService { get; init; }
    /// <summary>The folder the licence looks for its files in.</summary>
    public string LicenceFolder { get; init; }

    public SkyCarpetGame()
    {
        graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720,
            GraphicsProfile = GraphicsProfile.HiDef,
            PreferMultiSampling = OperatingSystem.IsWindows(), // MonoGame asks GL for 32 samples, which Linux drivers (Mesa among them) lack: no context
            PreferredDepthStencilFormat = DepthFormat.Depth24,
            SynchronizeWithVerticalRetrace = true,
            HardwareModeSwitch = false
        };
        // Frames get a variable step, which Update caps at 0.05 s.
        IsFixedTimeStep = false;
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.Title = "Sky Carpet: The Samira Chronicles";
        Content.RootDirectory = "Content";
    }

    /// <summary>Opens the offer of the full game, or leaves the screen when there is nothing to buy.</summary>
    void Buy()
    {
        // A simulated trial never reaches the real licence purchase.
        if (SimulatedTrial) { Flash("A simulated demo: the Store page would open here"); return; }
        if (!licence.CanBuy) { buying = false; return; }
        licence.Buy();
    }

    /// <summary>Opens the key box, for a copy that is unlocked by its product key.</summary>
    void OpenKeyEntry()
    {
        if (licence.TakesKey) keyEntry = new KeyEntry(licence.Notice);
    }

    /// <summary>Routes keys and the clipboard to the box, which takes nothing else until it closes.</summary>
    void KeyEntryInput(KeyboardState keys, Func<Keys, bool> pressed, float dt)
    {
        // Called only while the key box is open, so keyEntry is non-null here.
        var entry = keyEntry!;
        // Escape returns at once, so an Enter in the same frame does not also submit.
        if (pressed(Keys.Escape)) { keyEntry = null; return; }
        if (pressed(Keys.Enter)) entry.Submit(licence);
        // Ctrl+V, or Shift+Insert, which every Windows text box answers (Ctrl+Insert copies, not pastes).
        bool ctrl = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        if ((ctrl && pressed(Keys.V)) || (shift && pressed(Keys.Insert))) entry.Paste();
        // A held Backspace deletes at once, waits a little, then deletes fast, so a long key clears in a beat.
        if (keys.IsKeyDown(Keys.Back))
        {
            // The first frame of a press deletes at once and waits 0.45 s, then one deletion every
            // 0.05 s: a one-second hold deletes about 12 characters. At most one deletion a frame.
            if (prevKeys.IsKeyUp(Keys.Back)) { entry.Backspace(); backspaceWait = BackspaceDelay; }
            else if ((backspaceWait -= dt) <= 0f) { entry.Backspace(); backspaceWait = BackspaceRepeat; }
        }
    }

    /// <summary>A key entered on the store screen unlocked the game already running: say so, and put the screen back.</summary>
    void KeyAccepted()
    {
        AppLog.Info("Product key accepted: the full game is unlocked");
        keyEntry = null;
        buying = false;
        hud.Flash("Thank you! The full game is yours", Good);
    }

    /// <summary>What the licence screen says about buying, with a button where it can take one.</summary>
    BuyPrompt BuyWords()
    {
        if (licence.TakesKey)
            return new BuyPrompt("The rest of the journey is in the full game",
            [
                "The free demo is the first mission, Flight Training, to fly as often as you like.",
                "Buy Sky Carpet at carpet-studio.example to go on through the portal: San Francisco, New York, a chase across Paris and the finale in Venice.",
                "Bought it already? Enter your key. Your progress is saved."
            ], true);
        if (!licence.CanBuy)
            return new BuyPrompt("The rest of the journey is in the full game",
            [
                "The free demo is the first mission, Flight Training, to fly as often as you like.",
                "The full game, on through the portal to San Francisco, New York, Paris and Venice, is coming soon to the Microsoft Store.",
                "Your progress is saved."
            ], false);
        return new BuyPrompt("The rest of the journey is in the full game",
        [
            "The free demo is the first mission, Flight Training, to fly as often as you like.",
            "Buy Sky Carpet to go on through the portal: San Francisco, New York, a chase across Paris and the finale in Venice.",
            "Your progress is saved."
        ], false);
    }

    /// <summary>The label the list shows about the demo, or nothing for a licenced copy.</summary>
    string? TrialNote() => licence.Edition == Edition.Trial ? "Free demo: Flight Training" : null;

    /// <summary>A message in the HUD's own colour.</summary>
    void Flash(string message) => hud.Flash(message, null);

    /// <summary>Begins the licence check and loads what the game draws with, then starts the demo or the title.</summary>
    protected override void LoadContent()
    {
        // Licence must exist before Refresh and the handlers below, which all use it.
        licence = SimulatedTrial ? Licence.Simulated()
            : new Licence(LicenceFolder, LicenceService);
        licence.Refresh();
        // Typed characters arrive through text events, not through key states.
        Window.TextInput += (_, e) =>
        {
            // Ctrl+V must not be typed in as a v, which GetState cannot tell apart from a held key.
            var state = Keyboard.GetState();
            if (keyEntry != null && !state.IsKeyDown(Keys.LeftControl) && !state.IsKeyDown(Keys.RightControl))
                keyEntry.Type(e.Character);
        };
        Activated += (_, _) => licence.Refresh(); // a Store purchase made meanwhile unlocks without reopening

        // No update check on autopilot, or where UpdateCheck says it does not apply.
        if (!Demo && UpdateCheck.Applies(UpdateService != null))
            updates = new UpdateCheck(settings.CheckForUpdates, UpdateService);

        worldShader = new WorldShader(Content.Load<Effect>("World"), atmosphere);
        streamer = new ChunkStreamer(GraphicsDevice, world);
        sky = new SkyDome(GraphicsDevice, Seed, atmosphere);
        storm = new StormRenderer(GraphicsDevice);
        carpet = new CarpetRenderer(GraphicsDevice);
        entities = new EntityRenderer(GraphicsDevice);
        shadows = new SunShadows(GraphicsDevice, atmosphere.SunDirection);
        farField = new FarField(GraphicsDevice, world);
        clouds = new CloudRenderer(GraphicsDevice, world, atmosphere);
        post = new PostProcess(GraphicsDevice, Content.Load<Effect>("Post"));
        // Autopilot shows the stats panel from the start.
        hud = new Hud(GraphicsDevice, Content.Load<SpriteFont>("Hud"), Content.Load<SpriteFont>("Title"), Content.Load<SpriteFont>("Heading")) { ShowStats = Demo };
        hud.KeyOf = a => KeyBindings.Name(settings.KeyFor(a));
        hud.Allows = m => licence.Allows(m);
        sounds = new GameSounds();

        if (Demo) // the autopilot's flights begin at once, on the chosen mission
        {
            selected = DemoMission;
            NewSession(selected, begin: true);
        }
        else OpenSplash();
    }

    /// <summary>Opens the mission list at the selected mission, and brings back the newest records.</summary>
    void OpenSelect()
    {
        // selecting is set before NewSession, so NewSession's licence gate is skipped for this
        // preview; otherwise an unlicensed selection would bounce back here without end.
        selecting = true;
        splash = false;
        paused = false;
        bests = ProgressStore.Load();
        // Moves the selection onto a listed mission before it is previewed.
        SelectListed();
        NewSession(selected);
        pendingPreview = null;
        previewFade = 1f;
    }

    /// <summary>The title screen: the chosen mission gliding by over its world, until someone flies or picks.</summary>
    void OpenSplash()
    {
        // As in OpenSelect, selecting goes true before NewSession so the preview skips the licence
        // gate.
        selecting = true;
        splash = true;
        paused = false;
        splashAge = 0f;
        tourTimer = 0f;
        bests = ProgressStore.Load();
        // IndexOf gives -1 when the current mission is not in the list; Max turns that into the
        // first mission.
        NewSession(session == null ? 0 : Math.Max(0, Missions.All.ToList().IndexOf(session.Definition))); // the last mission flown, or the first ever
        previewFade = 1f; // the title is the whole picture, already lit
    }

    /// <summary>Fades the preview over to the mission waiting for it, and on the title screen moves on to the next mission every <see cref="TourSeconds"/>.</summary>
    void UpdatePreview(float dt)
    {
        if (splash)
        {
            splashAge += dt;
            // No new mission is queued while one is still fading in; after the last mission the
            // tour wraps to 0.
            if ((tourTimer += dt) > TourSeconds && pendingPreview == null)
            {
                tourTimer = 0f;
                int current = Missions.All.ToList().IndexOf(session.Definition);
                pendingPreview = (current + 1) % Missions.All.Count;
            }
        }
        if (pendingPreview is { } want)
        {
            // Fades out over 0.3 s, and the session is rebuilt only once the picture is fully
            // hidden.
            previewFade = Math.Min(1f, previewFade + dt / PreviewFadeOut);
            if (previewFade < 1f) return;
            pendingPreview = null;
            // Only rebuild when the mission changes.
            if (Missions.All[want] != session.Definition)
            {
                NewSession(want);
                // Each mission starts its orbit at its own angle: mission 2 at 3.4 rad.
                showcaseAngle = want * 1.7f;
            }
        }
        else previewFade = Math.Max(0f, previewFade - dt / PreviewFadeIn);
    }

    /// <summary>Flies the carpet round the mission's <see cref="Game.Showcase"/> orbit, looking in at its centre; without one it only looks slowly around.</summary>
    void Showcase(float dt)
    {
        var player = session.Flight.Player;
        var orbit = session.Definition.Showcase;
        if (orbit == null)
        {
            // Swings up to 1.1 rad either way, one sweep about every 90 s.
            player.HeadYaw = MathF.Sin(animTime * 0.07f) * 1.1f;
            player.HeadPitch = -0.1f;
            return;
        }
        // Angular speed is linear speed over radius: 7 units a second on a radius of 70 is 0.1
        // rad/s.
        showcaseAngle += dt * ShowcaseSpeed / orbit.Radius;
        var ahead = orbit.Center + new Vector2(MathF.Cos(showcaseAngle), MathF.Sin(showcaseAngle)) * orbit.Radius;
        float ground = world.Height(orbit.Center.X, orbit.Center.Y);
        // The orbit's own height, or clear of whatever stands under the carpet.
        float height = MathF.Max(ground + orbit.Height, world.ObstacleTop(ahead.X, ahead.Y, 8f) + 12f);
        player.Position = new Vector3(ahead.X, height, ahead.Y);
        // Facing the orbit's centre.
        var direction = orbit.Center - ahead;
        // Orient's forward is (-sin yaw, _, -cos yaw), so this yaw points it along direction.
        player.Yaw = MathF.Atan2(-direction.X, -direction.Y);
        player.Speed = 0f;
        player.Bank = 0f;
        player.HeadYaw = 0f;
        // The title keeps the centre mid-screen; the list keeps it lower down.
        float frame = splash ? 0.5f : ShowcaseLowFrame;
        // half is tan(30°) ≈ 0.577; frame 0.8 gives atan(0.346) ≈ 0.33 rad, which raises the view
        // so its aim point sits lower on screen.
        float half = MathF.Tan(MathHelper.ToRadians(FieldOfViewDeg) / 2f);
        float angle = MathF.Atan((frame - 0.5f) * 2f * half);
        // The aim point is ground plus HeadRollShare of the orbit height, one radius away.
        player.HeadPitch = angle - MathF.Atan2(height - (ground + orbit.Height * HeadRollShare), orbit.Radius);
    }

    /// <summary>True while the carpet flies its showcase over the mission list: no mission is being flown then, and the next one only begins once its briefing is answered.</summary>
    bool Showcasing => !Demo && (selecting || session.State == MissionState.Briefing);

    /// <summary>
    /// Autopilot plays no music; flight music starts only once a flight is past its briefing.
    /// </summary>
    MusicMode MusicNow => Demo ? MusicMode.None : !selecting && session.State != MissionState.Briefing ? MusicMode.Flight : MusicMode.Title;

    /// <summary>Whether the carpet stays on screen: through a flight, and on the title screen.</summary>
    bool ShowRug => !Showcasing || splash;

    /// <summary>Whether the mission at this index may be flown yet: its ending has to have been reached.</summary>
    bool Unlocked(int index) => Missions.IsUnlocked(Missions.All[index], bests);

    /// <summary>
    /// Gives -1 when the row's mission is not in Missions.All.
    /// </summary>
    static int AllIndex(int row) => Missions.All.ToList().IndexOf(Missions.Listed[row]);

    /// <summary>Which row of the list shows the selected mission (-1 while it is hidden).</summary>
    int SelectedRow => Missions.Listed.ToList().IndexOf(Missions.All[selected]);

    /// <summary>Moves the selection off a mission that is not listed, forwards through the story.</summary>
    void SelectListed()
    {
        // Needs at least one listed mission in Missions.All, or the loop never ends.
        selected = Math.Clamp(selected, 0, Missions.All.Count - 1);
        while (SelectedRow < 0) selected = (selected + 1) % Missions.All.Count;
    }

    /// <summary>Faces the carpet to a new region's land: the terrain, its own time and air, and the clouds and
    /// far field standing around it.</summary>
    void SwitchWorld(Region region)
    {
        // Each region-bound renderer is disposed and rebuilt from the new world and atmosphere.
        world = World.Create(region, Seed);
        atmosphere = Atmosphere.For(region);
        worldShader.Atmosphere = atmosphere;
        shadows.SunDirection = atmosphere.SunDirection;
        entities.Atmosphere = atmosphere;
        post.Atmosphere = atmosphere;
        sounds.Rain = atmosphere.Rain;
        sky.Dispose();
        sky = new SkyDome(GraphicsDevice, Seed, atmosphere);
        streamer.Dispose();
        streamer = new ChunkStreamer(GraphicsDevice, world);
        farField.Dispose();
        farField = new FarField(GraphicsDevice, world);
        clouds.Dispose();
        clouds = new CloudRenderer(GraphicsDevice, world, atmosphere);
    }

    /// <summary>
    /// Outside the demo, a mission is gated only when it begins or is shown off the list; list
    /// previews pass.
    /// </summary>
    void NewSession(int index, bool begin = false)
    {
        var definition = Missions.All[index];
        // A mission the licence does not cover goes back to the list, with the full game offered.
        if (!Demo && (begin || !selecting) && !licence.Allows(definition))
        {
            selected = index;
            OpenSelect();
            buying = true;
            return;
        }
        // The world must match before the session is built on it.
        if (world.Region != definition.Region) SwitchWorld(definition.Region);
        session = new MissionSession(world, definition);
        session.Event += OnEvent;
        // A mission with no record gets the default best.
        best = ProgressStore.Load().GetValueOrDefault(definition.Id);
        newBest = false;
        demoTimer = 0f;
        // Counts the demo's sessions; its parity picks the demo's answer to the bargain.
        if (Demo) demoFlights++;
        // The guide teaches the first mission only, when it is switched on, and never in a preview.
        guide = begin && !Demo && settings.Guide && definition == Missions.PharaohsScarab ? new FlightGuide() : null;
        hud.ShowHelp = guide == null && helpWanted;
        // Only a begun mission starts; otherwise it waits at its briefing.
        if (begin) { AppLog.Info($"Mission {definition.Id} begun{(Demo ? " (autopilot)" : "")}"); session.Begin(); }
    }

    /// <summary>True while the first-flight guide is still teaching — and so must keep the help off the screen.</summary>
    bool Guiding => guide is { Finished: false } && session.State == MissionState.Active;

    /// <summary>Skips the guide while it teaches, and remembers that; otherwise shows or hides the help.</summary>
    void HelpKey()
    {
        // Skipping the guide turns it off in the saved settings too.
        if (Guiding) { guide = null; settings = settings with { Guide = false }; settings.Save(); Flash("Guide off. Settings can turn it back on"); return; }
        hud.ShowHelp = !hud.ShowHelp;
        helpWanted = hud.ShowHelp;
    }

    /// <summary>True until a mission has been finished on this PC: the first thing a stranger does is begin it, not choose it.</summary>
    bool FirstFlight => !Demo && bests.Count == 0;

    void OnEvent(GameEvent e)
    {
        // Every event gets its sound and rumble before any message.
        sounds.Play(e);
        Feel(e);
        // Two switches, because Pickup, ThiefIncoming and MissionComplete act in both.
        switch (e)
        {
            case GameEvent.Pickup: guide?.Picked(); break;
            case GameEvent.Gust: guide?.Gusted(); break;
            case GameEvent.ThiefIncoming: guide?.RobbersCame(); break;
            // Finishing the first mission retires the guide.
            case GameEvent.MissionComplete: if (!Demo && session.Definition == Missions.PharaohsScarab && settings.Guide) { settings = settings with { Guide = false }; settings.Save(); } break;
        }
        switch (e)
        {
            case GameEvent.Pickup: hud.Flash($"{session.Definition.Cargo} secured! Follow the beacon", Good); break;
            // "fly back and" is added when the last objective lies more than 200 units from the
            // defended site.
            case GameEvent.DefenseBegins: { var mission = session.Definition; bool afar = Vector2.Distance(mission.Objectives[^1].Site, mission.Defense!.Site) > 200f; hud.Flash($"Safe! Now {(afar ? "fly back and " : "")}defend the {mission.Defense!.Guarding.ToLowerInvariant()}", Good); break; }
            case GameEvent.DefenseWon: hud.Flash(session.Definition.NextMission != null ? "The raiders are beaten! A portal opens: fly into it" : "The raiders are beaten!", Mystic); break;
            case GameEvent.Lamp: hud.Flash(OnLifeForce ? "Lamp magic: your LifeForce is restored" : $"Lamp magic: the {session.Definition.Cargo.ToLowerInvariant()} is restored", new Color(236, 184, 62)); break;
            case GameEvent.ArtifactHit: hud.Flash(OnLifeForce ? "Your LifeForce took a hit!" : $"The {session.Definition.Cargo.ToLowerInvariant()} was struck!", Danger); break;
            case GameEvent.ThiefIncoming: hud.Flash(session.Definition.Chase != null ? "His gang is coming for you!" : session.Definition.Duel != null ? "Her masked robbers are coming!" : session.Definition.Region == Region.Egypt ? "Tomb robbers incoming!" : "Samira's robbers incoming!", Danger); break;
            case GameEvent.ShieldBroken: hud.Flash($"The Rose's light shatters her shield! Duel {session.Definition.Duel!.Name}", Mystic); break;
            case GameEvent.SorceressHit: hud.Flash($"A hit! {session.SorceressHits} of {session.Definition.Duel!.Hits}", Good); break;
            case GameEvent.SorceressFreed: hud.Flash("The curse breaks! \"Thank you, little rider. I am free.\"", Dawn); break;
            case GameEvent.ThiefHit: hud.Flash($"A hit! {session.ThiefHits} of {session.Definition.Chase!.Hits}. He bolts: catch him again", Good); break;
            case GameEvent.ThiefCaught: hud.Flash("He falls! The Rose is yours. A portal opens: fly into it", Mystic); break;
            case GameEvent.FalsePortal: hud.Flash("A false door! The storm throws you back to where you began", Danger); break;
            case GameEvent.WaveIncoming: hud.Flash($"Wave {session.WaveNumber} of {session.WaveCount}: raiders incoming!", Danger); break;
            case GameEvent.WaveCleared: hud.Flash($"Wave {session.WaveNumber} driven off! Wave {session.WaveNumber + 1} is coming", Good); break;
            // Only a delivery on a mission with a next one and no defence stage shows this; other
            // deliveries show nothing.
            case GameEvent.Deliver when session.Definition?.NextMission != null && session.Definition.Defense == null: hud.Flash($"The {session.Definition.Cargo.ToLowerInvariant()} is home! A portal opens: fly into it", Mystic); break;
            case GameEvent.NymphAppears: hud.Flash("The world falls silent. Time stands still for her...", Nightshade); break;
            case GameEvent.BargainAccepted: hud.Flash("With a smile, she takes the scarab. Follow her through the portal", Nightshade); break;
            case GameEvent.BargainRefused: hud.Flash("\"As you wish, little rider.\" She is gone, and her robbers are coming!", Danger); break;
            // Records outside the demo only; newBest comes from ProgressStore.Record.
            case GameEvent.MissionComplete: AppLog.Info($"Mission {session.Definition.Id} complete"); if (!Demo && session.Result is { } result) newBest = ProgressStore.Record(session.Definition.Id, result); break;
            case GameEvent.MissionFailed: AppLog.Info($"Mission {session.Definition.Id} failed"); break;
        }
    }

    /// <summary>Routes a <see cref="GameEvent"/> to the controller's motor: a thump when the carpet is hurt, lighter ones for a bump, a gust or a landed hit, and a swell for the big moments.</summary>
    void Feel(GameEvent e)
    {
        switch (e)
        {
            case GameEvent.ArtifactHit:
            case GameEvent.AssetHit:
            case GameEvent.FalsePortal:
                rumble.Hit();
                break;
            case GameEvent.Bump:
                rumble.Bump();
                break;
            case GameEvent.Gust:
                rumble.Gust();
                break;
            case GameEvent.BruteStaggered:
            case GameEvent.ThiefHit:
            case GameEvent.SorceressHit:
                rumble.Landed();
                break;
            case GameEvent.Deliver:
            case GameEvent.PortalEntered:
            case GameEvent.ThiefCaught:
            case GameEvent.ShieldBroken:
            case GameEvent.SorceressFreed:
                rumble.Swell();
                break;
        }
    }

    /// <summary>True where the player's own LifeForce is what the enemies strike rather than the cargo.</summary>
    bool OnLifeForce => session.Dueling || session.Definition.Cargo == "LifeForce";

    /// <summary>The mission the open portal leads to, or null when there is none to follow.</summary>
    int? NextMissionIndex()
    {
        // Null when there is no result, the ending leads nowhere, or its id names no mission.
        if (session.Result is not { } result) return null;
        string? nextId = session.Definition.LeadsTo(result.Ending);
        if (nextId == null) return null;
        int index = Missions.All.ToList().FindIndex(m => m.Id == nextId);
        return index < 0 ? null : index;
    }

    /// <summary>Per-frame logic: input, music, the missions, streaming: everything but painting.</summary>
    protected override void Update(GameTime gameTime)
    {
        var delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // A long stall must not count as one huge step of the carpet.
        delta = MathF.Min(delta, 0.05f);
        var keys = Keyboard.GetState();
        MouseState mouse = Mouse.GetState();
        GamePadState pad = Pads.Read(); // the first attached XInput controller, or none at all
        bool flying = !splash && !selecting && !paused && session.State == MissionState.Active;
        // A key counts on its first frame down, or when a controller button stands for it.
        bool Press(Keys k) => keys.IsKeyDown(k) && prevKeys.IsKeyUp(k) || PadPressed(k, pad, flying);
        if (PadUsed(pad)) hud.Pad = true;
        else if (keys.GetPressedKeyCount() > 0 || mouse.Position != prevMouse.Position
            || mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed) hud.Pad = false;
        // The pointer leaves while the controller is in use; it returns at the first touch of the mouse.
        IsMouseVisible = !hud.Pad;
        // A held fire button rolls into the next mission's fight, so the shot must not count until it is let go.
        if (!flying && pad.IsButtonDown(Buttons.A)) holdPadFire = true;
        // Plugging a controller in or out says so once.
        if (pad.IsConnected != prevPad.IsConnected)
            hud.Flash(pad.IsConnected ? KeyBindings.PadStatus(out _) : "Controller disconnected", pad.IsConnected ? Good : null);
        // Taken before the handlers run, so a key that finishes a rebind this frame is not also
        // taken by the shortcuts below.
        bool listening = rebinding != null; // Esc cancels the key, not the screen
        hud.Mouse = mouse.Position;
        ReportingUpdate();
        updates?.Update();
        // The purchase arrived while the offer was open.
        if (buying && licence.Allows(Missions.All[selected]))
        {
            // The full game arrived while this screen was open: continue to what was waiting.
            buying = false;
            hud.Flash("Thank you! The full game is yours", Good);
        }
        if (keyEntry?.Poll() == true) KeyAccepted();
        HudAction? clicked = ClickedButton(mouse);
        // One handler per frame, in this order of priority; an inactive window takes no input.
        if (IsActive && clicked is { } action) Act(action);
        else if (IsActive && keyEntry != null) KeyEntryInput(keys, Press, delta);
        else if (IsActive && controlsOpen) ControlsInput(keys, mouse, Press);
        else if (IsActive && splash) SplashInput(mouse, Press);
        else if (IsActive && selecting) SelectInput(mouse, Press);
        else if (IsActive)
        {
            if (Press(Keys.Escape)) // pause in a flight; otherwise back to the list
            {
                if (session.State == MissionState.Active) { paused = !paused; pauseChoice = 0; }
                else OpenSelect();
            }
            else if (paused && Press(Keys.Q)) OpenSelect();
            else if (paused) PauseInput(mouse, Press);
            else if (!paused && session.AwaitingChoice) ChoiceInput(mouse, Press);
            else if (Press(Keys.Enter) || (Press(Keys.Space) && session.State == MissionState.Briefing))
            {
                if (session.State == MissionState.Briefing) NewSession(selected, begin: true);
                else if (session.State == MissionState.Complete && NextMissionIndex() is { } found) GoOn(found);
                else if (session.State is MissionState.Complete or MissionState.Failed) NewSession(selected, begin: true);
            }
            else if (Press(Keys.R) && session.State is MissionState.Complete or MissionState.Failed) NewSession(selected, begin: true);
        }
        // Shortcuts stay off while a key is being rebound or typed.
        if (IsActive && !listening && keyEntry == null)
        {
            if (Press(Keys.H)) HelpKey();
            if (Press(Keys.F3)) hud.ShowStats = !hud.ShowStats;
            if (Press(Keys.F4)) { bool on = post.Enabled = !post.Enabled; Flash(on ? "Bloom and grading on" : "Bloom and grading off"); }
            if (Press(Keys.F11)) graphics.ToggleFullScreen();
            if (Press(Keys.M)) sounds.Muted = !sounds.Muted;
            if (Press(Keys.OemMinus) || Press(Keys.Subtract)) ChangeVolume(-0.1f);
            if (Press(Keys.OemPlus) || Press(Keys.Add)) ChangeVolume(0.1f);
            // Press(M) still answers true this frame, so the message reports the state just set.
            if (Press(Keys.M)) Flash(sounds.Muted ? "Sound off" : "Sound on");
        }

        if (!paused)
        {
            animTime += delta;
            InputState input;
            // An inactive window gives the carpet no input.
            if (!Demo) input = IsActive ? ReadInput(keys, mouse, pad, delta) : default;
            else input = Autopilot.Steer(session);
            // On autopilot a pending choice is answered after 5 s.
            if (Demo && session.AwaitingChoice && (demoTimer += delta) > DemoChoiceDelay)
            {
                demoTimer = 0f;
                session.Choose(demoFlights % 2 == 0); // alternate the answers, so both endings are seen
            }
            session.Update(delta, input);
            // The guide only advances while the flight is active and time is not stopped.
            if (guide != null && session.State == MissionState.Active && session.Nymph?.StopsTime != true) guide.Update(delta, input, session);
            if (Demo && session.State is MissionState.Complete or MissionState.Failed)
                if ((demoTimer += delta) > DemoRestartDelay) NewSession(selected, begin: true);
            if (selecting) UpdatePreview(delta);
            if (Showcasing) Showcase(delta);
        }

        // Flight sounds are stilled while paused, at a briefing and while time stands still.
        sounds.Update(session.Flight, delta, paused || session.State == MissionState.Briefing || session.Nymph?.StopsTime == true);
        sounds.Music(MusicNow, paused, delta);
        // The storm does not advance while paused.
        if (!paused)
            foreach (var near in storm.Update(delta, session.Flight.Player.Eye, world, atmosphere))
            {
                // Thunder during a showcase is played differently and never rumbles.
                sounds.Thunder(near, Showcasing);
                if (!Showcasing) rumble.Thunder(near);
            }
        // Rumble runs only in a real flight with a connected, in-use controller, and never while
        // time stands still.
        bool still = !(settings.Vibration && hud.Pad && pad.IsConnected && IsActive && !Demo && !paused && !splash && !selecting && session.State != MissionState.Briefing)
            || session.Nymph?.StopsTime == true;
        rumble.Update(delta, still);

        // Streaming follows the eye even while paused.
        streamer.Update(session.Flight.Player.Eye);
        farField.Update(session.Flight.Player.Eye);
        // Saved after every handler, so next frame's edges compare against this frame.
        prevKeys = keys;
        prevMouse = mouse;
        prevPad = pad;

        fpsFrames++;
        // Uses the unclamped time, averaged over windows of at least 0.5 s: 30 frames in 0.5 s
        // reads 60.
        fpsTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
        if (fpsTimer >= 0.5f) { fps = fpsFrames / fpsTimer; fpsFrames = 0; fpsTimer = 0f; }

        base.Update(gameTime);
    }

    /// <summary>The mission list: keyboard or a click chooses, Enter or a click on a row briefs the flight.</summary>
    void SelectInput(MouseState mouse, Func<Keys, bool> pressed)
    {
        // While the offer is open, no key reaches the list beneath it.
        if (buying)
        {
            // Buying open: Enter opens the Store page rather than choosing another mission underneath it.
            if (pressed(Keys.Enter) || pressed(Keys.Space)) { Buy(); return; }
            // K opens the box for a product key.
            if (licence.TakesKey && pressed(Keys.K)) { OpenKeyEntry(); return; }
            if (pressed(Keys.Escape)) buying = false;
            return;
        }
        int count = Missions.Listed.Count;
        // Wraps: Up on the first row goes to the last.
        if (pressed(Keys.Up) || pressed(Keys.W)) selected = AllIndex((SelectedRow + count - 1) % count);
        if (pressed(Keys.Down) || pressed(Keys.S)) selected = AllIndex((SelectedRow + 1) % count);
        bool clicked = false;
        var rows = hud.SelectRows;
        for (int row = 0; row < rows.Length; row++)
            if (rows[row].Contains(mouse.X, mouse.Y))
            {
                // Only the frame the button goes down counts as a click; hovering selects only
                // when the mouse moves, so a resting cursor does not undo a keyboard choice.
                clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
                if (clicked || mouse.X != prevMouse.X || mouse.Y != prevMouse.Y) selected = AllIndex(row);
            }
        // Lingering over another mission glides to it, same as scrolling to it: but never over itself, or the
        // preview would fade out and back in every time the cursor rested on this flight's own row.
        if (Missions.All[selected] != session.Definition) pendingPreview = selected;
        else if (pendingPreview is not null && previewFade < 1f) pendingPreview = null;
        if (pressed(Keys.Escape)) { OpenSplash(); return; }
        if (!(pressed(Keys.Enter) || pressed(Keys.Space) || clicked)) return;
        OpenBriefing();
    }

    /// <summary>Turns the master volume (the music's along with it) and says where it landed; M still mutes.</summary>
    void ChangeVolume(float step)
    {
        bool wasOff = sounds.Muted;
        sounds.Volume += step;
        Flash($"{(wasOff ? "Sound on, volume" : "Volume")} {sounds.Volume * 100f:0}%");
    }

    /// <summary>The HUD command clicked this frame, if any; none while a flight is under way.</summary>
    HudAction? ClickedButton(MouseState mouse)
    {
        // No HUD buttons answer during an active, unpaused flight.
        if (!selecting && session.State == MissionState.Active && !paused) return null;
        // Only the frame the button goes down counts.
        if (mouse.LeftButton != ButtonState.Pressed || prevMouse.LeftButton != ButtonState.Released) return null;
        // The first matching rectangle wins.
        foreach (var (rect, action) in hud.Buttons) if (rect.Contains(mouse.Position)) return action;
        return null;
    }

    /// <summary>Runs what a clicked command said it does (Enter does the same things from the keyboard). Every
    /// command holds the fire too, so clicking one over the playing picture is not also a shot from the carpet.</summary>
    void Act(HudAction action)
    {
        holdFire = true;
        switch (action)
        {
            // A guarded command whose state does not match does nothing.
            case HudAction.Begin when session.State == MissionState.Briefing: NewSession(selected, begin: true); break;
            case HudAction.Missions: OpenSelect(); break;
            case HudAction.GoOn when session.State == MissionState.Complete && NextMissionIndex() is { } next: GoOn(next); break;
            case HudAction.Replay: paused = false; NewSession(selected, begin: true); break;
            case HudAction.Title: OpenSplash(); break;
            case HudAction.Quit: Exit(); break;
            case HudAction.Fullscreen: graphics.ToggleFullScreen(); break;
            case HudAction.Mute: sounds.Muted = !sounds.Muted; Flash(sounds.Muted ? "Sound off" : "Sound on"); break;
            case HudAction.Resume: paused = false; break;
            case HudAction.Fly: OpenBriefing(); break;
            case HudAction.Buy: Buy(); break;
            case HudAction.EnterKey: OpenKeyEntry(); break;
            case HudAction.Activate: keyEntry?.Submit(licence); break;
            case HudAction.Paste: keyEntry?.Paste(); break;
            case HudAction.FindKey: licence.FindKey(); break;
            case HudAction.Back:
                // Back closes the innermost panel first: key box, then the pending rebind, then
                // controls, then the offer and settings.
                if (keyEntry != null) { keyEntry = null; break; }
                if (controlsOpen) { if (rebinding != null) rebinding = null; else controlsOpen = false; break; }
                buying = false; settingsOpen = false;
                break;
            case HudAction.Settings: settingsOpen = true; settingsChoice = 0; break;
            case HudAction.Update: updates?.OpenPage(); break;
        }
    }

    /// <summary>Briefs a beaten flight's next mission if the licence covers it; else opens the list with the full game offered.</summary>
    void GoOn(int next)
    {
        // Set first, so a retry later flies the same mission.
        selected = next;
        // Without begin this opens the briefing, not the flight.
        if (licence.Allows(Missions.All[next])) NewSession(next);
        else { OpenSelect(); buying = true; }
    }

    /// <summary>Shows the selected mission's brief from the list, unless its ending was never reached.</summary>
    void OpenBriefing()
    {
        // The licence is checked before the lock, so an unlicensed mission offers the full game
        // rather than a lock hint.
        if (!licence.Allows(Missions.All[selected])) { buying = true; return; }
        if (!Unlocked(selected))
        {
            hud.Flash(Missions.LockHint(Missions.All[selected]), Danger);
            return;
        }
        // Cleared before NewSession, so the mission now goes through its licence gate as a flight.
        selecting = false;
        pendingPreview = null;
        previewFade = 0f; // the brief replaces the whole screen, not a panel floating over it
        NewSession(selected);
    }

    /// <summary>The title screen: O opens the settings, Esc quits, and Enter, Space or a click goes on: straight into the
    /// first mission the first time, else to the mission list.</summary>
    void SplashInput(MouseState mouse, Func<Keys, bool> pressed)
    {
        if (settingsOpen) { SettingsInput(mouse, pressed); return; }
        if (pressed(Keys.O)) { settingsOpen = true; settingsChoice = 0; return; }
        if (pressed(Keys.Escape)) { Exit(); return; }
        bool clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
        if (!(pressed(Keys.Enter) || pressed(Keys.Space) || clicked)) return;
        splash = false;
        settingsOpen = false;
        // Reloaded so FirstFlight sees the latest records.
        bests = ProgressStore.Load();
        if (FirstFlight)
        {
            selecting = false;
            selected = 0;
            pendingPreview = null;
            previewFade = 0f;
            holdFire = clicked; // the click that begins the flight is not also its first gust
            NewSession(0, begin: true);
            hud.Flash($"Follow the beacon to collect the {session.Definition.Cargo}", Good);
            return;
        }
        // Otherwise the list stays open, since selecting is still true.
        SelectListed();
    }

    /// <summary>The settings panel's rows in order, holding back the ones this copy cannot offer.</summary>
    SettingsRow[] SettingsRowsNow()
    {
        // settingsChoice indexes this array, so a row that appears or vanishes shifts what it
        // points at.
        var rows = new List<SettingsRow> { SettingsRow.Controls, SettingsRow.Vibration, SettingsRow.Guide, SettingsRow.CrashReports, SettingsRow.SendLogs };
        if (licence.TakesKey) rows.Add(SettingsRow.ProductKey);
        if (updates != null) rows.AddRange(new[] { SettingsRow.Updates, SettingsRow.Version });
        rows.AddRange(new[] { SettingsRow.PlayerGuide, SettingsRow.Privacy, SettingsRow.License, SettingsRow.Notices, SettingsRow.Back });
        return rows.ToArray();
    }

    enum SettingsRow { Controls, Vibration, Guide, CrashReports, SendLogs, ProductKey, Updates, Version, PlayerGuide, Privacy, License, Notices, Back }

    /// <summary>The title screen's settings panel: arrows or the mouse choose, Enter or a click acts, and Left/Right flip a switch.</summary>
    void SettingsInput(MouseState mouse, Func<Keys, bool> pressed)
    {
        if (pressed(Keys.Escape)) { settingsOpen = false; return; }
        var rows = SettingsRowsNow();
        int count = rows.Length;
        // Clamped because the row count can change between frames.
        settingsChoice = Math.Clamp(settingsChoice, 0, count - 1);
        if (pressed(Keys.Up) || pressed(Keys.W)) settingsChoice = (settingsChoice + count - 1) % count;
        if (pressed(Keys.Down) || pressed(Keys.S)) settingsChoice = (settingsChoice + 1) % count;
        bool clicked = false;
        var panelRowAreas = hud.SettingsRows;
        for (int row = 0; row < panelRowAreas.Length; row++)
            if (panelRowAreas[row].Contains(mouse.X, mouse.Y))
            {
                clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
                if (clicked || mouse.X != prevMouse.X || mouse.Y != prevMouse.Y) settingsChoice = row;
            }
        var chosen = rows[settingsChoice];
        // Left, Right, A and D act only on switch rows.
        bool toggles = chosen is SettingsRow.Vibration or SettingsRow.Guide or SettingsRow.CrashReports or SettingsRow.Updates;
        if (!((toggles && (pressed(Keys.Left) || pressed(Keys.Right) || pressed(Keys.A) || pressed(Keys.D)))
            || pressed(Keys.Enter) || pressed(Keys.Space) || clicked)) return;
        switch (chosen)
        {
            case SettingsRow.Controls: OpenControls(); break;
            case SettingsRow.Vibration: settings = settings with { Vibration = !settings.Vibration }; settings.Save(); break;
            case SettingsRow.Guide: settings = settings with { Guide = !settings.Guide }; settings.Save(); break;
            // AutoSend may be null; null counts as off and becomes true.
            case SettingsRow.CrashReports: CrashReporter.AutoSend = !(CrashReporter.AutoSend == true); break;
            case SettingsRow.SendLogs: SendLogs(); break;
            case SettingsRow.ProductKey:
                if (licence.Edition == Edition.Trial) OpenKeyEntry(); // nothing to enter on a licenced copy
                break;
            // The guard matches SettingsRowsNow, which only lists these rows when updates exists.
            case SettingsRow.Updates when updates != null:
                settings = settings with { CheckForUpdates = !settings.CheckForUpdates }; settings.Save();
                updates.SetEnabled(settings.CheckForUpdates); break;
            case SettingsRow.Version when updates != null: if (updates.Available) updates.OpenPage(); else updates.CheckNow(); break;
            case SettingsRow.PlayerGuide: OpenLegal(GuideUrl); break;
            case SettingsRow.Privacy: OpenLegal(PrivacyUrl); break;
            case SettingsRow.License:
                // The copy installed beside the game when there is one, else the page.
                string agreement = Path.Combine(AppContext.BaseDirectory, "LICENSE.txt");
                OpenLegal(File.Exists(agreement) ? agreement : LicenseUrl);
                break;
            case SettingsRow.Notices:
                // The notices lie beside the executable; the page stands in when they are missing.
                string notices = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
                OpenLegal(File.Exists(notices) ? notices : "https://carpet-studio.example/skycarpet/");
                break;
            // The remaining row is Back.
            default: settingsOpen = false; break;
        }
    }

    /// <summary>What the settings panel shows: each row's label and a line about the chosen one.</summary>
    SettingsPanel SettingsWords()
    {
        var rows = SettingsRowsNow();
        // Clamped here too, since drawing can come before SettingsInput clamps.
        int choice = Math.Clamp(settingsChoice, 0, rows.Length - 1);
        string version = UpdateCheck.RunningText;
        var check = updates;
        string about = rows[choice] switch
        {
            SettingsRow.Controls => "The keyboard and controller controls side by side, and the keys to change. " + KeyBindings.PadStatus(out _) + ".",
            SettingsRow.Vibration => "A light rumble in the controller when you're struck, throw a gust, hear thunder close by, or pass through a portal. Only while you fly with a controller.",
            SettingsRow.Guide => "Pictures of the controls during the first mission, one at a time, each gone once you've used it. It turns itself off when you finish the mission, or when you skip it with H.",
            SettingsRow.CrashReports => "If the game runs into a problem, it can send us the error and its recent log (nothing else) so we can fix it. Off, it asks you first each time.",
            SettingsRow.PlayerGuide => "How to fly, what every setting does, and help if something goes wrong. Opens the player guide at carpet-studio.example in your browser.",
            SettingsRow.Privacy => "What the game keeps and sends, and why. Opens the privacy policy at carpet-studio.example in your browser.",
            SettingsRow.License => "The terms you agreed to when installing Sky Carpet: the demo, product keys, and what you may and may not do.",
            SettingsRow.Notices => "Copyright (c) 2026 BravoTra Software Co. Opens the licenses of the software Sky Carpet is built with.",
            SettingsRow.SendLogs => "Something not working right? Sends us your note and the game's recent log, after showing you exactly what will be sent.",
            SettingsRow.ProductKey => licence.Edition == Edition.Full
                ? "This PC has the full game. A key is for one PC at a time: entering it on another PC moves the game there."
                : licence.Notice ?? "The free demo is the first mission. Enter the key you bought at carpet-studio.example to unlock the rest of the journey.",
            SettingsRow.Updates => "Looks at carpet-studio.example for a newer version a little after the game starts and every six hours. It never downloads anything itself.",
            SettingsRow.Version => check!.State switch
            {
                UpdateCheck.Status.Available => $"Sky Carpet {check.Newest.ToString(3)} is out. Enter opens carpet-studio.example in your browser to download it; installing it keeps your progress.",
                UpdateCheck.Status.Unknown => "Couldn't check for a newer version: " + check.Problem + ". Enter tries again.",
                UpdateCheck.Status.Checking => "Asking carpet-studio.example whether there's a newer version...",
                _ => "Sky Carpet, by BravoTra Software Co. Enter checks for a newer version now."
            },
            _ => "Back to the title screen."
        };
        return new SettingsPanel(rows.Select(row => row switch
        {
            SettingsRow.Controls => "Controls",
            SettingsRow.Vibration => "Controller vibration: " + (settings.Vibration ? "On" : "Off"),
            SettingsRow.Guide => "First-flight guide: " + (settings.Guide ? "On" : "Off"),
            SettingsRow.CrashReports => "Send crash reports automatically: " + (CrashReporter.AutoSend == true ? "On" : "Off"),
            SettingsRow.SendLogs => sendingLogs ? "Send logs to support: sending..." : "Send logs to support",
            SettingsRow.PlayerGuide => "Player guide",
            SettingsRow.Privacy => "Privacy policy",
            SettingsRow.License => "License agreement",
            SettingsRow.Notices => "Third-party notices",
            SettingsRow.ProductKey => licence.Edition == Edition.Full ? "Product key: the full game is unlocked" : "Product key: enter your key",
            SettingsRow.Updates => "Look for updates: " + (settings.CheckForUpdates ? "On" : "Off"),
            SettingsRow.Version => check!.State switch
            {
                UpdateCheck.Status.Available => $"Version {version}: {check.Newest.ToString(3)} is out",
                UpdateCheck.Status.Latest => "Version " + version + ": the newest",
                UpdateCheck.Status.Checking => "Version " + version + ": checking...",
                UpdateCheck.Status.Unknown => "Version " + version + ": couldn't check",
                _ => "Version " + version
            },
            _ => "Back"
        }).ToArray(), choice, about);
    }

    void SendLogs()
    {
        // Set on the game thread before the task starts, so a second press before it starts is
        // ignored too.
        if (sendingLogs) return; // still on its way from the last press: one report is enough
        sendingLogs = true;
        _ = Task.Run(async () =>
        {
            try
            {
                var (outcome, n) = await CrashReporter.SendLogsAsync();
                // On failure the log folder is opened so the files can be sent by hand.
                if (outcome == SendLogsOutcome.Failed)
                    System.Diagnostics.Process.Start("explorer.exe", AppLog.Folder)?.Dispose(); // so they can be sent by hand
                // The outcome goes back through logsOutcome; the HUD is only touched on the game
                // thread, in ReportingUpdate.
                logsOutcome = outcome switch
                {
                    SendLogsOutcome.Sent => $"Thank you! Your logs were sent (report #{n})",
                    SendLogsOutcome.Failed => "Couldn't send them. Their folder is open: email them to support@carpet-studio.example",
                    _ => null
                };
            }
            catch (Exception ex)
            {
                AppLog.Error("Send logs to support failed", ex);
                logsOutcome = $"Couldn't send them. They are in {AppLog.Folder}: email them to support@carpet-studio.example";
            }
            finally { sendingLogs = false; }
        });
    }

    /// <summary>Once per run, sends a crash the game saved last time; every frame, announces how a log send ended.</summary>
    void ReportingUpdate()
    {
        // Runs once, on the first Update.
        if (!reportingStarted)
        {
            reportingStarted = true;
            if (!Demo)
            {
                // A crash saved last time goes out now, except on autopilot.
                _ = Task.Run(CrashReporter.SendPendingAsync);
            }
            if (CrashReporter.TestCrashRequested) CrashReporter.ThrowTestCrash(); // a supporter's hidden test
        }
        if (logsOutcome is { } words)
        {
            // Cleared before the flash, so each outcome shows once.
            logsOutcome = null;
            hud.Flash(words, Good);
        }
    }

    /// <summary>Opens a page or file with the system's own handler, and only notes it in the log when that fails.</summary>
    static void OpenLegal(string target)
    {
        // UseShellExecute opens a link or a text file with its associated handler; the returned
        // process is disposed at once. Only the two exception types below are caught.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { AppLog.Warn($"Couldn't open {Path.GetFileName(target)}", ex); }
    }

    void OpenControls()
    {
        controlsOpen = true;
        controlsChoice = 0;
        rebinding = null;
        controlsNote = null;
    }

    /// <summary>Lists the controls as they are, takes the next key struck when one is asked for, and moves any action
    /// that held that key to the old one: two actions sharing a key would only ever show one.</summary>
    void ControlsInput(KeyboardState keys, MouseState mouse, Func<Keys, bool> pressed)
    {
        if (rebinding is { } action)
        {
            if (pressed(Keys.Escape)) { rebinding = null; return; }
            // The first key struck this frame that was not already held takes the action; reserved keys stay out.
            foreach (var key in keys.GetPressedKeys())
            {
                // Skips keys already held, such as the Enter that started the rebind.
                if (prevKeys.IsKeyDown(key)) continue;
                if (KeyBindings.Reserved(key)) { controlsNote = $"{KeyBindings.Name(key)} is kept for the game's own use. Try another key, or Esc to cancel."; return; }
                // The cast to nullable makes FirstOrDefault give null when no action holds the
                // key, instead of the enum's first value.
                var taken = KeyBindings.Actions.Where(a => a != action && settings.KeyFor(a) == key).Cast<BindAction?>().FirstOrDefault();
                // Read before Bind, so the message can name the old key.
                string was = KeyBindings.Name(settings.KeyFor(action));
                settings = settings.Bind(action, key);
                settings.Save();
                rebinding = null;
                controlsNote = taken is { } given
                    ? $"{KeyBindings.Label(action)} is on {KeyBindings.Name(key)} now, and {KeyBindings.Label(given).ToLowerInvariant()} moves to {was}."
                    : $"{KeyBindings.Label(action)} is on {KeyBindings.Name(key)} now.";
                return;
            }
            // No new key this frame; keep waiting.
            return;
        }
        if (pressed(Keys.Escape)) { controlsOpen = false; return; }
        // Rows below index everyAction are the actions; everyAction itself resets them, and any
        // later row closes the panel.
        int rows = Hud.ControlsRowCount;
        int everyAction = KeyBindings.Actions.Length;
        if (pressed(Keys.Up) || pressed(Keys.W)) controlsChoice = (controlsChoice + rows - 1) % rows;
        if (pressed(Keys.Down) || pressed(Keys.S)) controlsChoice = (controlsChoice + 1) % rows;
        int shown = controlsChoice;
        bool clicked = false;
        var panelRowAreas = hud.ControlsRows;
        for (int row = 0; row < panelRowAreas.Length; row++)
            if (panelRowAreas[row].Contains(mouse.X, mouse.Y))
            {
                clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
                if (clicked || mouse.X != prevMouse.X || mouse.Y != prevMouse.Y) controlsChoice = row;
            }
        if (controlsChoice != shown) controlsNote = null;
        // Accumulates, so an earlier hold is kept.
        holdFire = clicked || holdFire; // the click on the menu must not also shoot
        if (!(pressed(Keys.Enter) || pressed(Keys.Space) || clicked)) return;
        controlsNote = null;
        if (controlsChoice < everyAction) rebinding = KeyBindings.Actions[controlsChoice];
        else if (controlsChoice == everyAction) { settings = settings with { Bindings = null }; settings.Save(); controlsNote = "Every flying key is back as it came."; }
        else controlsOpen = false;
    }

    /// <summary>What the controls panel shows, with a line about the chosen row.</summary>
    ControlsPanel ControlsWords()
    {
        string status = KeyBindings.PadStatus(out bool padConnected);
        int everyAction = KeyBindings.Actions.Length;
        string note = controlsNote ?? (rebinding is { } current
            ? "Press the key for " + KeyBindings.Label(current).ToLowerInvariant() + ". The arrow keys always fly as well."
            : controlsChoice < everyAction
                ? hud.Pad
                    ? "The controller's buttons are fixed. To change a key, press A here and then the new key on the keyboard."
                    : "Enter or a click changes the key. The arrow keys always fly as well; the controller's buttons are fixed."
                : controlsChoice == everyAction
                    ? "Puts every flying key back as it came: " + string.Join(", ", KeyBindings.Actions.Select(a => KeyBindings.Name(KeyBindings.Defaults[(int)a]))) + "."
                    : padConnected ? "Back." : "Back. Plug in an Xbox controller (or any XInput one) and it works at once.");
        return new ControlsPanel(controlsChoice, rebinding, status, padConnected, note);
    }

    void PauseInput(MouseState mouse, Func<Keys, bool> pressed)
    {
        // pauseChoice follows Hud.PauseOptions: 0 resume, 1 controls, 2 restart, 3 list, anything
        // later the title.
        int options = Hud.PauseOptions.Length;
        if (pressed(Keys.Up) || pressed(Keys.W)) pauseChoice = (pauseChoice + options - 1) % options;
        if (pressed(Keys.Down) || pressed(Keys.S)) pauseChoice = (pauseChoice + 1) % options;
        bool clicked = false;
        var pauseRowAreas = hud.PauseRows;
        for (int row = 0; row < pauseRowAreas.Length; row++)
            if (pauseRowAreas[row].Contains(mouse.X, mouse.Y))
            {
                clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
                if (clicked || mouse.X != prevMouse.X || mouse.Y != prevMouse.Y) pauseChoice = row;
            }
        // Overwrites rather than accumulates, so a hold ends here unless this frame's click was on
        // a row.
        holdFire = clicked;
        if (!(clicked || pressed(Keys.Enter) || pressed(Keys.Space))) return;
        switch (pauseChoice)
        {
            case 0: paused = false; break;
            case 1: OpenControls(); break;
            // Unpaused before the new session, so it does not begin paused.
            case 2: paused = false; NewSession(selected, begin: true); break;
            case 3: OpenSelect(); break;
            default: OpenSplash(); break;
        }
    }

    /// <summary>The bargain's choice: 1 or a click on the first answer, 2 or a click on the second.</summary>
    void ChoiceInput(MouseState mouse, Func<Keys, bool> pressed)
    {
        bool clicked = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
        var area = hud.ChoiceRows;
        if (clicked && area.Any(r => r.Contains(mouse.Position))) holdFire = true;
        // 1 or the first answer chooses true, 2 or the second false.
        if (pressed(Keys.D1) || pressed(Keys.NumPad1) || (clicked && area.Length > 0 && area[0].Contains(mouse.Position))) session.Choose(true);
        else if (pressed(Keys.D2) || pressed(Keys.NumPad2) || (clicked && area.Length > 1 && area[1].Contains(mouse.Position))) session.Choose(false);
    }

    /// <summary>A controller button standing for a menu key: A or Start for Enter, B or Start for Escape, the pad and
    /// left stick for the arrows, X for 1 and K, Y for 2, O, Q and R, and Back for H.</summary>
    bool PadPressed(Keys k, GamePadState pad, bool flying)
    {
        bool Edge(Buttons b) => pad.IsButtonDown(b) && prevPad.IsButtonUp(b);
        if (!pad.IsConnected) return false;
        // inFlight ignores pause, so Start pauses and resumes a flight; A and B act as menu keys
        // whenever the carpet is not flying, paused included.
        bool inFlight = !splash && !selecting && session.State == MissionState.Active;
        return k switch
        {
            Keys.Enter => !flying && Edge(Buttons.A) || !inFlight && Edge(Buttons.Start),
            Keys.Escape => !flying && Edge(Buttons.B) || inFlight && Edge(Buttons.Start),
            Keys.Up => Edge(Buttons.DPadUp) || Edge(Buttons.LeftThumbstickUp),
            Keys.Down => Edge(Buttons.DPadDown) || Edge(Buttons.LeftThumbstickDown),
            Keys.Left => Edge(Buttons.DPadLeft) || Edge(Buttons.LeftThumbstickLeft),
            Keys.Right => Edge(Buttons.DPadRight) || Edge(Buttons.LeftThumbstickRight),
            Keys.D1 or Keys.K => Edge(Buttons.X),
            Keys.D2 or Keys.O or Keys.Q or Keys.R => Edge(Buttons.Y),
            Keys.H => Edge(Buttons.Back),
            _ => false
        };
    }

    /// <summary>True when the controller was touched this frame: a button or the pad changed, or a stick or trigger is held.</summary>
    bool PadUsed(GamePadState pad) =>
        pad.IsConnected && (pad.Buttons != prevPad.Buttons || pad.DPad != prevPad.DPad
            || pad.ThumbSticks.Left.Length() > PadWakeThreshold || pad.ThumbSticks.Right.Length() > PadWakeThreshold
            || pad.Triggers.Left > PadWakeThreshold || pad.Triggers.Right > PadWakeThreshold);

    // The message colours.
    static readonly Color Mystic = new(190, 160, 255);
    static readonly Color Good = new(110, 210, 130);
    static readonly Color Danger = new(232, 74, 60);
    static readonly Color Nightshade = new(112, 196, 216);
    static readonly Color Dawn = new(255, 214, 140);

    /// <summary>Maps held keys, the mouse and the controller to the carpet's axes.</summary>
    InputState ReadInput(KeyboardState k, MouseState m, GamePadState pad, float dt)
    {
        // 1, -1, or 0 when both or neither are held.
        static float Axis(bool plus, bool minus) => (plus ? 1 : 0) - (minus ? 1 : 0);
        bool Held(BindAction a) => k.IsKeyDown(settings.KeyFor(a));

        // Letting go of the button ends the hold, so the next press fires.
        if (m.LeftButton == ButtonState.Released) holdFire = false;
        if (pad.IsButtonUp(Buttons.A) && pad.IsButtonUp(Buttons.RightShoulder)) holdPadFire = false;
        // The button must be down on both frames, so a new press does not jump by the mouse's
        // earlier movement.
        bool dragging = m.RightButton == ButtonState.Pressed && prevMouse.RightButton == ButtonState.Pressed;
        var stick = pad.ThumbSticks.Left;
        var look = pad.ThumbSticks.Right;
        bool stickLooking = look != Vector2.Zero;
        bool padFiring = (pad.IsButtonDown(Buttons.A) || pad.IsButtonDown(Buttons.RightShoulder)) && !holdPadFire;
        return new InputState(
            Throttle: Math.Clamp(Axis(Held(BindAction.Faster) || k.IsKeyDown(Keys.Up), Held(BindAction.Slower) || k.IsKeyDown(Keys.Down)) + stick.Y, -1f, 1f),
            Turn: Math.Clamp(Axis(Held(BindAction.TurnLeft) || k.IsKeyDown(Keys.Left), Held(BindAction.TurnRight) || k.IsKeyDown(Keys.Right)) - stick.X, -1f, 1f),
            Climb: Math.Clamp(Axis(Held(BindAction.Rise), Held(BindAction.Descend)) + pad.Triggers.Right - pad.Triggers.Left, -1f, 1f),
            // Dragging with the right button looks around; the right stick does the same at a steady rate.
            LookX: (dragging ? -(m.X - prevMouse.X) * MouseSensitivity : 0f) - look.X * StickLookRate * dt,
            LookY: (dragging ? -(m.Y - prevMouse.Y) * MouseSensitivity : 0f) + look.Y * StickLookRate * dt,
            Looking: m.RightButton == ButtonState.Pressed || stickLooking,
            SpeedNudge: (m.ScrollWheelValue - prevMouse.ScrollWheelValue) / 120f * 1.5f,
            Fire: Held(BindAction.Gust) || m.LeftButton == ButtonState.Pressed && !holdFire || padFiring);
    }

    /// <summary>Draws the scene and its HUD; all play has happened in <see cref="Update"/>.</summary>
    protected override void Draw(GameTime gameTime)
    {
        var player = session.Flight.Player;
        float time = animTime;
        var viewport = GraphicsDevice.Viewport;
        float aspect = viewport.AspectRatio;
        float baseFov = MathHelper.ToRadians(FieldOfViewDeg);

        // A gentle bob as the carpet floats.
        var eyePosition = player.Eye + new Vector3(0f, MathF.Sin(time * 1.6f) * 0.06f, 0f);
        // The roll comes from the carpet's bank.
        var (forward, rightSide) = Orient(player.Yaw + player.HeadYaw, player.HeadPitch, player.Bank * HeadRollShare);
        var look = Matrix.CreateLookAt(eyePosition, eyePosition + forward, rightSide);
        // The near scene's depth range runs from 0.25 to 2000.
        var projection = Matrix.CreatePerspectiveFieldOfView(baseFov, aspect, 0.25f, 2000f);

        worldShader.Time = time;
        shadows.Render(worldShader, streamer, entities, session, time, eyePosition, forward);
        post.Begin();
        worldShader.Flash = storm.Flash;

        // The clear colour shifts up to 45% toward a storm grey while lightning flashes.
        GraphicsDevice.Clear(Color.Lerp(atmosphere.Horizon, new Color(140, 150, 178), storm.Flash * 0.45f));
        GraphicsDevice.BlendState = BlendState.Opaque;
        sky.Draw(look, projection, eyePosition, storm.Flash);
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.RasterizerState = worldRaster;
        GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
        GraphicsDevice.SamplerStates[1] = SamplerState.PointClamp;

        // The far field and the distant clouds get a projection of their own, reaching much further.
        worldShader.UseLit(look, Matrix.CreatePerspectiveFieldOfView(baseFov, aspect, 30f, 7000f), eyePosition);
        farField.Draw(worldShader);
        clouds.Draw(look, Matrix.CreatePerspectiveFieldOfView(baseFov, aspect, 30f, 7000f), eyePosition, time, true);

        // Set again before the near pass, so it does not depend on what the far pass left.
        GraphicsDevice.RasterizerState = worldRaster;
        // Depth from the far projection would not match the near one, so it is cleared between the
        // passes.
        GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Black, 1f, 0);
        worldShader.UseLit(look, projection, eyePosition);
        streamer.Draw(worldShader, new BoundingFrustum(look * projection));
        entities.DrawSolids(worldShader, session, time, false);

        // Clouds, storm, glows and the carpet draw after the solid world.
        clouds.Draw(look, projection, eyePosition, time, false);
        storm.Draw(look, projection, eyePosition, player.Forward * player.Speed + Vector3.Up * player.VerticalSpeed, atmosphere);
        entities.DrawGlows(look, projection, session, time, eyePosition);
        if (ShowRug) carpet.Draw(worldShader, player, time, eyePosition, session.Carrying, session.SinceGust);
        post.Finish();

        // The HUD is 2D and draws last, over the 3D scene.
        hud.Controls = controlsOpen ? ControlsWords() : null;
        hud.KeyPrompt = keyEntry is { } entering ? new KeyPanel(entering.Shown, entering.Message, entering.Failed, entering.Busy) : null;
        hud.Guide = Guiding ? guide!.View : null;
        // The title screen, the list, or the flight HUD, in that order.
        if (selecting && splash)
            hud.DrawSplash(session.Definition.Region, splashAge, previewFade,
                updates is { Available: true } found ? "Update available: version " + found.Newest.ToString(3) + " at carpet-studio.example" : null,
                settingsOpen ? SettingsWords() : null);
        else if (selecting)
            hud.DrawSelect(Missions.Listed, bests, SelectedRow, row => Unlocked(AllIndex(row)), previewFade,
                row => !licence.Allows(Missions.Listed[row]), TrialNote(), buying && keyEntry == null ? BuyWords() : null, licence.CanBuy);
        else
            hud.Draw(session, look * projection, paused ? pauseChoice : null, fps, streamer.LoadedCount, streamer.TriangleCount, newBest, best);

        base.Draw(gameTime);
    }

    /// <summary>The view's forward and up directions for a yaw, a pitch and a roll, in radians.</summary>
    static (Vector3 Forward, Vector3 Up) Orient(float yaw, float pitch, float roll)
    {
        // Yaw 0 and pitch 0 look along -Z. The pitch must stay short of ±π/2, where the cross with
        // Up is zero.
        var forward = new Vector3(-MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), -MathF.Cos(yaw) * MathF.Cos(pitch));
        var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.Up));
        var up = Vector3.Cross(right, forward);
        // Positive roll tilts up toward -right.
        return (forward, up * MathF.Cos(roll) - right * MathF.Sin(roll));
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // The rumble is stopped before the base exit runs.
        rumble.Stop();
        base.OnExiting(sender, args);
    }

    protected override void UnloadContent()
    {
        streamer.Dispose();
        sky.Dispose();
        carpet.Dispose();
        entities.Dispose();
        shadows.Dispose();
        farField.Dispose();
        clouds.Dispose();
        post.Dispose();
        hud.Dispose();
        sounds.Dispose();
        storm.Dispose();
        worldRaster.Dispose();
        base.UnloadContent();
    }
}
