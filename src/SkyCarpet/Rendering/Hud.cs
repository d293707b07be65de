/*
 * Draws the 2D layer over the 3D scene: flight readouts, compass, world markers, mission panel,
 * lessons, pause, settings and controls menus, briefing, results, the title screen and the mission
 * list. There are three entry points: Draw, DrawSplash and DrawSelect. Each one opens the single
 * SpriteBatch, clears the clickable Buttons list, paints its layers back to front and closes the
 * batch. While painting, the code records the screen rectangles of menu rows and hint buttons
 * (Buttons, PauseRows, ChoiceRows, SettingsRows, ControlsRows, SelectRows). The caller hit-tests
 * the mouse against these after the frame. The caller sets state such as Mouse, Pad, KeyOf, Guide,
 * Controls and KeyPrompt before it calls an entry point. Flash arms a short timed message that any
 * of the three screens shows until it runs out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Everything you can see on screen that is not the world: the readouts, the compass, the markers,
/// the mission panel, the menus, the briefing and the results. Drawn with XNA sprites.</summary>
internal sealed class Hud : IDisposable
{
    /// <summary>
    /// Compass labels, one every 45 degrees from 0. Compass indexes this as degree / 45, so there
    /// must be eight entries in clockwise order.
    /// </summary>
    static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    /// <summary>
    /// Shared palette. Panel is the translucent backing behind every Box, and Dim is Ink at lower
    /// alpha for secondary text. Each colour is multiplied by a fade factor at draw time rather
    /// than stored faded.
    /// </summary>
    static readonly Color Panel = new(18, 22, 40, 160);
    static readonly Color Ink = new(250, 240, 214);
    static readonly Color Dim = new(250, 240, 214, 170);
    static readonly Color Accent = new(236, 184, 62);
    static readonly Color Danger = new(0xe8, 0x4a, 0x3c);
    static readonly Color Good = new(0x6e, 0xd2, 0x82);
    static readonly Color PortalInk = new(0xbe, 0xa0, 0xff);
    static readonly Color Nightshade = new(0x70, 0xc4, 0xd8);
    /// <summary>
    /// The caller's pause index refers to this order. PauseMenu draws the rows in the same order
    /// and publishes PauseRows in that order too, so a row's index, its label and its clicked
    /// rectangle all agree.
    /// </summary>
    public static readonly string[] PauseOptions =
        ["Resume", "Controls", "Restart mission", "Mission select", "Title screen"];
    /// <summary>Rows in the controls panel: the rebindable actions, then Reset and Back.</summary>
    public static int ControlsRowCount => KeyBindings.Actions.Length + 2;

    /// <summary>
    /// The one SpriteBatch for all drawing. Each public Draw method calls Begin and End exactly
    /// once, so the private helpers below must only run between those two calls.
    /// </summary>
    readonly SpriteBatch batch;
    /// <summary>
    /// A 1x1 white texture. Tinting and stretching it draws every rectangle, bar, line and diamond
    /// here.
    /// </summary>
    readonly Texture2D pixel;
    /// <summary>
    /// A 1x128 vertical alpha ramp used by Gradient, and a 64-pixel soft disc used by Disc. Both
    /// are built once in the constructor.
    /// </summary>
    readonly Texture2D ramp;
    readonly Texture2D disc;
    /// <summary>
    /// The viewport is read from this device at the start of each draw, so every layout follows the
    /// current window size.
    /// </summary>
    GraphicsDevice graphics;
    SpriteFont font;
    SpriteFont titleFont;
    SpriteFont headingFont;

    /// <summary>
    /// Built again each time it is read, so a key the player has just rebound appears in the help
    /// box on the next frame through KeyOf.
    /// </summary>
    string Help =>
        $"{KeyOf(BindAction.Faster)} / {KeyOf(BindAction.Slower)}     faster / slower" + "\n" +
        $"{KeyOf(BindAction.TurnLeft)} / {KeyOf(BindAction.TurnRight)}     turn" + "\n" +
        $"{KeyOf(BindAction.Rise)}     rise" + "\n" +
        $"{KeyOf(BindAction.Descend)}     descend" + "\n" +
        $"{KeyOf(BindAction.Gust)} / Left click   wind gust" + "\n" +
        "Right-drag  look around" + "\n" +
        "Wheel     fine speed" + "\n" +
        "M mute   - / + volume" + "\n" +
        "Esc pause   F11 fullscreen" + "\n" +
        "H hide help   F3 stats";
    /// <summary>
    /// Controller help is fixed text, because the pad buttons are not rebindable here.
    /// </summary>
    const string PadHelp =
        "Left stick   speed / turn" + "\n" +
        "RT / LT      rise / descend" + "\n" +
        "A / RB       wind gust" + "\n" +
        "Right stick  look around" + "\n" +
        "Start pause   Back hide help";

    /// <summary>
    /// Takes the device and three fonts from the caller and builds the batch and the three helper
    /// textures on that device. Only the batch and textures belong to this object and are freed in
    /// Dispose.
    /// </summary>
    public Hud(GraphicsDevice device, SpriteFont font, SpriteFont title, SpriteFont heading)
    {
        graphics = device;
        this.font = font;
        titleFont = title;
        headingFont = heading;
        batch = new SpriteBatch(device);
        pixel = MakePixel(device);
        ramp = MakeRamp(device);
        disc = MakeDisc(device);
        ShowHelp = true; // so new pilots see the controls
    }

    /// <summary>True when the pad is in charge; the help and the guide read the pad buttons then.</summary>
    public bool Pad { get; set; }
    /// <summary>The label for a rebindable action, as the game has it bound right now.</summary>
    public Func<BindAction, string> KeyOf { get; set; } =
        a => KeyBindings.Name(KeyBindings.Defaults[(int)a]);
    /// <summary>Whether this copy of the game may fly a mission.</summary>
    public Func<MissionDefinition, bool> Allows { get; set; } = _ => true;

    /// <summary>
    /// Names the mission a portal or result leads to. The trial suffix is added when Allows refuses
    /// it. For example, mission 4 titled "Storm" that this copy may not fly reads "mission 4:
    /// Storm, in the full game".
    /// </summary>
    string Leads(MissionDefinition next) =>
        $"mission {next.Number}: {next.Title}{(Allows(next) ? "" : ", in the full game")}";

    /// <summary>
    /// Picks the keyboard text or the controller text by the current Pad flag, so every prompt
    /// switches as soon as the input device changes.
    /// </summary>
    string K(string keys, string pad) => Pad ? pad : keys;

    public bool ShowHelp { get; set; }
    public bool ShowStats { get; set; }

    /// <summary>
    /// Replaces any current message. It stays visible until TickCount64 passes flashUntil, 1800 ms
    /// later. A new call restarts the timer instead of queueing behind the old message.
    /// </summary>
    public void Flash(string message, Color? color = null)
    {
        flash = message;
        flashColor = color ?? Ink;
        flashUntil = Environment.TickCount64 + FlashMs;
    }
    /// <summary>
    /// How long a flash lasts. All three screens fade it over its last 400 ms as min(1, remaining /
    /// 400), so at 200 ms left it draws at half strength.
    /// </summary>
    const int FlashMs = 1800;

    /// <summary>
    /// Seconds for the fade up from black on a portal arrival and for the fade down after entering
    /// a portal. The arrival fade starts its ramp at 0.3 seconds, not at zero.
    /// </summary>
    const float ArrivalFadeSeconds = 2.8f;
    const float PortalFadeSeconds = 1.2f;
    string? flash;
    Color flashColor = Ink;
    /// <summary>
    /// A TickCount64 deadline. Checks use flashUntil - now &gt; 0, so a message that was never set
    /// (deadline 0) is never shown.
    /// </summary>
    long flashUntil;

    /// <summary>Draws the whole HUD. Call after the 3D pass. <paramref name="pauseChoice"/> is the
    /// highlighted row of the pause menu while the game is paused, null otherwise.</summary>
    public void Draw(
        MissionSession session,
        Matrix viewProjection,
        int? pauseChoice,
        float fps,
        int chunks,
        int triangles,
        bool newBest,
        MissionBest? best)
    {
        // Layers are painted in order: hit vignette, markers and mission panel, readouts and
        // compass, flash, nymph offer, guide or help, portal fade, result panels, arrival fade,
        // pause and controls menus. Anything later covers anything earlier.
        Viewport vp = graphics.Viewport;
        FlightEngine flight = session.Flight;
        Player player = flight.Player;
        // Multiplying a Color by a float scales all four channels. Under the premultiplied
        // AlphaBlend state this is how every fade in this class is made.
        batch.Begin(samplerState: SamplerState.LinearClamp, blendState: BlendState.AlphaBlend);
        // Buttons is filled again by this frame's Hints calls. Clearing it first keeps last
        // frame's buttons, which may no longer be drawn, from catching clicks.
        Buttons.Clear();

        // The red edge flash after a hit fades out over 0.45 seconds. Its strength is 0.45 -
        // SinceHit, so at 0.15 seconds the Danger colour is drawn at 0.30, and at 0.45 seconds it
        // is gone.
        if (session.State == MissionState.Active && session.SinceHit < 0.45f)
        {
            Vignette(vp, Danger * (0.45f - session.SinceHit));
        }

        // Markers and the mission panel are only drawn while flying. The briefing, result and
        // failure screens have their own panels.
        if (session.State == MissionState.Active)
        {
            Markers(vp, session, viewProjection);
            MissionPanel(vp, session);
        }

        // Speed, altitude, heading and the compass are hidden only on the briefing screen. They
        // stay up on the result screens, where they show the final state of the flight.
        bool showReadouts = session.State != MissionState.Briefing;
        if (showReadouts)
        {
            // Player.Speed is multiplied by 3.6 to give km/h. The heading readout uses the
            // carpet's yaw alone.
            Readouts(player.Speed * 3.6f, flight.AltitudeAboveGround, Heading(player.Yaw), fps, chunks,
                triangles);
        }
        if (showReadouts)
        {
            // The compass adds HeadYaw to the carpet's yaw, so it follows where the pilot is
            // looking while HDG keeps showing the direction of flight.
            Compass(vp, Heading(player.Yaw + player.HeadYaw));
        }

        // The in-flight flash sits centred 74 pixels down at 1.2 scale. Its backing panel fades
        // with the text.
        if (flash is not null && flashUntil - Environment.TickCount64 > 0)
        {
            float fade = Math.Min(1f, (flashUntil - Environment.TickCount64) / 400f);
            Vector2 size = font.MeasureString(flash) * 1.2f;
            Vector2 at = new((vp.Width - size.X) / 2, 74);
            batch.Draw(pixel, new Rectangle((int)at.X - 14, (int)at.Y - 4, (int)size.X + 28, (int)size.Y + 8), Panel * fade);
            batch.DrawString(font, flash, at, flashColor * fade, 0, Vector2.Zero, 1.2f, SpriteEffects.None, 0);
        }

        // The offer is drawn only when the session waits for an answer and the mission defines a
        // nymph. Otherwise ChoiceRows is emptied so stale option rectangles cannot be clicked.
        if (session.AwaitingChoice && session.Definition.Nymph is { } nymph)
        {
            Offer(vp, nymph, session.Definition.Cargo);
        }
        else
        {
            ChoiceRows = [];
        }

        // A lesson takes the place of the help box. Neither is drawn while a nymph holds time
        // still, and the lesson also steps aside while the pause menu is open.
        if (Guide is { } guide && session.State == MissionState.Active &&
            session.Nymph?.StopsTime != true && pauseChoice is null)
        {
            DrawGuide(vp, guide);
        }
        else if (ShowHelp && session.State == MissionState.Active && session.Nymph?.StopsTime != true)
        {
            // The help box is anchored 28 pixels above the bottom edge, with its height taken from
            // the measured text, so extra help lines grow the box upward.
            string help = K(Help, PadHelp);
            Vector2 size = font.MeasureString(help);
            Vector2 at = new(16, vp.Height - size.Y - 28);
            Box(new Rectangle((int)at.X, (int)at.Y - 8, (int)size.X + 24, (int)size.Y + 16));
            batch.DrawString(font, help, at + new Vector2(12, 0), Ink);
        }

        // Entering the portal ends the level: a slow fade to black, then the result.
        if (session.EnteredPortal)
        {
            // The black cover is scaled by 0.94, so even at full fade a trace of the scene shows
            // behind the result panel that follows.
            float fade = Noise.Smooth(0, PortalFadeSeconds, session.SincePortal);
            batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * (fade * 0.94f));
        }

        // Result panels come after the portal fade, so they sit on top of the darkened picture
        // rather than under it.
        switch (session.State)
        {
            case MissionState.Briefing:
                Briefing(vp, session.Definition, best);
                break;
            case MissionState.Complete:
                Complete(vp, session, newBest);
                break;
            case MissionState.Failed:
                Failed(vp, session);
                break;
        }

        // A portal mission opens black: fade up from it over the first couple of seconds.
        if (session.Definition.ArrivesByPortal && session.State == MissionState.Active)
        {
            // black is one minus Noise.Smooth between 0.3 and 2.8 seconds after arrival. It is
            // drawn only while above zero, and after the result panels so the whole picture starts
            // hidden.
            float black = 1f - Noise.Smooth(0.3f, ArrivalFadeSeconds, session.SinceArrival);
            if (black > 0f)
            {
                batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * black);
            }
        }

        // When not paused, PauseRows is emptied so clicks in the world cannot land on menu rows
        // that are no longer drawn.
        if (pauseChoice is { } selected)
        {
            PauseMenu(vp, selected);
        }
        else
        {
            PauseRows = [];
        }
        // The controls editor opens from the pause menu, so it is drawn only while paused. It goes
        // over the pause panel, and it clears Buttons so the pause hints beneath it stop being
        // clickable.
        if (Controls is not null && pauseChoice is not null)
        {
            ControlsMenu(vp, Controls);
        }
        else
        {
            ControlsRows = [];
        }
        // End sends every queued sprite to the device in the order drawn, which is what gives the
        // layering above.
        batch.End();
    }

    /// <summary>Screen rows of the pause menu's options, for the mouse to point at.</summary>
    public Rectangle[] PauseRows { get; private set; } = [];

    /// <summary>
    /// Panel height is 96 + rows × 46 + 34. With the five options this is 360 pixels, centred on
    /// screen, 340 wide. Rows begin 80 pixels below the top, 46 apart and 38 tall.
    /// </summary>
    void PauseMenu(Viewport vp, int choice)
    {
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(4, 6, 16, 120));
        int height = 96 + PauseOptions.Length * 46 + 34;
        Rectangle panel = new((vp.Width - 340) / 2, (vp.Height - height) / 2, 340, height);
        Box(panel);
        batch.Draw(pixel, new Rectangle(panel.X, panel.Y, panel.Width, 3), Accent * 0.8f);
        Centered(panel, panel.Y + 16, "Paused", Accent, 1.05f, headingFont);

        Rectangle[] rows = new Rectangle[PauseOptions.Length];
        for (int i = 0; i < PauseOptions.Length; i++)
        {
            Rectangle row = new(panel.X + 20, panel.Y + 80 + i * 46, 300, 38);
            rows[i] = row;
            // The highlighted row gets a warm fill and a 4-pixel accent bar on its left edge.
            // Other rows get a faint white wash.
            bool picked = i == choice;
            batch.Draw(pixel, row, picked ? new Color(60, 52, 30, 220) : Color.White * 0.05f);
            if (picked)
            {
                batch.Draw(pixel, new Rectangle(row.X, row.Y, 4, row.Height), Accent);
            }
            Centered(row, row.Y + 7, PauseOptions[i], picked ? Accent : Ink, 1f, null);
        }
        // Published after drawing, so the caller hit-tests the mouse against the exact rectangles
        // on screen. Index i matches PauseOptions[i].
        PauseRows = rows;
        // Only the resume hint carries an action. The choose and select hints are labels with no
        // click area.
        Hints(panel, panel.Bottom - 30, 0.75f, Dim,
            (K("W / S: choose", "D-pad: choose"), null),
            (K("Enter: select", "A: select"), null),
            (K("Esc: resume", "B: resume"), HudAction.Resume));
    }

    /// <summary>The flying lesson that is on screen right now, if any.</summary>
    public GuideView? Guide { get; set; }

    /// <summary>
    /// Every colour is multiplied by the lesson's Alpha, so the whole card fades as a unit. The
    /// card is 400 by 214, centred, 34 pixels above the bottom. ky, 106 pixels below its top, is
    /// the row around which each lesson's figures are placed.
    /// </summary>
    void DrawGuide(Viewport vp, GuideView g)
    {
        float a = g.Alpha;
        Rectangle box = new((vp.Width - 400) / 2, vp.Height - 214 - 34, 400, 214);
        batch.Draw(pixel, box, Panel * a);
        // The top strip and title turn from accent to green once the lesson is done.
        batch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, 3), (g.Done ? Good : Accent) * (0.8f * a));

        // Any lesson other than the three named ones falls to the last title and to the gust
        // drawing below.
        string title = g.Lesson switch
        {
            Lesson.Fly => "Fly",
            Lesson.Climb => "Rise and descend",
            Lesson.Hover => "Slow down to hover and load",
            _ => "Blow the robbers away",
        };
        Centered(box, box.Y + 10, title, (g.Done ? Good : Accent) * a, 1f, null);

        InputState input = g.Input;
        int cx = box.Center.X, ky = box.Y + 106;
        // Each figure lights when its input passes 0.3 in the matching direction, so light touches
        // or stick drift do not count as doing the lesson.
        switch (g.Lesson)
        {
            case Lesson.Fly:
                if (Pad)
                {
                    // Ahead of the carpet is up the screen, the way the stick flying works.
                    Stick(new Vector2(cx, ky), -input.Turn, -input.Throttle, a);
                    Label("Left stick", cx, ky + 50, a);
                    Label("speed", cx, ky - 66, a);
                    Label("turn", cx - 76, ky - 8, a);
                    Label("turn", cx + 76, ky - 8, a);
                }
                else
                {
                    // The keys form a cross: faster above slower, with the two turn keys on either
                    // side of slower, each 48 pixels square and 56 pixels apart.
                    Key(new Rectangle(cx - 24, ky - 56, 48, 48), KeyOf(BindAction.Faster), input.Throttle > 0.3f, a);
                    Key(new Rectangle(cx - 80, ky, 48, 48), KeyOf(BindAction.TurnLeft), input.Turn > 0.3f, a);
                    Key(new Rectangle(cx - 24, ky, 48, 48), KeyOf(BindAction.Slower), input.Throttle < -0.3f, a);
                    Key(new Rectangle(cx + 32, ky, 48, 48), KeyOf(BindAction.TurnRight), input.Turn < -0.3f, a);
                    Label("faster", cx + 72, ky - 40, a);
                    Label("slower", cx, ky + 54, a);
                    Label("turn", cx - 120, ky + 16, a);
                    Label("turn", cx + 120, ky + 16, a);
                }
                break;
            case Lesson.Climb:
                if (Pad)
                {
                    // The left trigger takes the negated Climb, so descending fills the left
                    // trigger and rising fills the right one.
                    Trigger(new Rectangle(cx - 110, ky - 46, 60, 76), "LT", -input.Climb, a);
                    Trigger(new Rectangle(cx + 50, ky - 46, 60, 76), "RT", input.Climb, a);
                    Label("descend", cx - 80, ky + 40, a);
                    Label("rise", cx + 80, ky + 40, a);
                }
                else
                {
                    // Rise is drawn as a 170-pixel key, wider than the 120-pixel descend key
                    // beside it. Each lights at a Climb of ±0.3.
                    Key(new Rectangle(cx - 170, ky - 24, 170, 48), KeyOf(BindAction.Rise), input.Climb > 0.3f, a);
                    Key(new Rectangle(cx + 30, ky - 24, 120, 48), KeyOf(BindAction.Descend), input.Climb < -0.3f, a);
                    Label("rise", cx - 85, ky + 32, a);
                    Label("descend", cx + 90, ky + 32, a);
                }
                break;
            case Lesson.Hover:
                // The hover lesson adds a speed gauge above the control that slows the carpet.
                SpeedGauge(new Rectangle(cx - 150, ky - 40, 300, 16), g.Speed, a);
                if (Pad)
                {
                    // A smaller stick, radius 26, fits under the gauge. Pulling back, a negative
                    // Throttle, pushes the thumb down.
                    Stick(new Vector2(cx, ky + 30), -input.Turn, -input.Throttle, a, 26);
                    Label("pull back to slow", cx + 110, ky + 22, a);
                }
                else
                {
                    Key(new Rectangle(cx - 24, ky + 6, 48, 48), KeyOf(BindAction.Slower), input.Throttle < -0.3f, a);
                    Label("slow down", cx + 90, ky + 20, a);
                }
                break;
            default:
                if (Pad)
                {
                    // The controller gust lesson shows both the A button and RB. Either one lights
                    // when input.Fire is set.
                    PadButton(new Vector2(cx - 60, ky), "A", PadGreen, input.Fire, a);
                    Label("or", cx, ky - 10, a);
                    Key(new Rectangle(cx + 34, ky - 18, 64, 36), "RB", input.Fire, a);
                }
                else
                {
                    Key(new Rectangle(cx - 100, ky - 24, 48, 48), KeyOf(BindAction.Gust), input.Fire, a);
                    Label("or", cx - 12, ky - 10, a);
                    MouseIcon(new Rectangle(cx + 40, ky - 38, 44, 66), input.Fire, a);
                }
                Label("wind gust", cx, ky + 46, a);
                break;
        }

        if (g.Done)
        {
            // The tick marks a finished lesson in the card's top right corner.
            Tick(new Vector2(box.Right - 40, box.Y + 22), a);
        }
        Centered(box, box.Bottom - 22, K("H: skip the guide", "Back: skip the guide"),
            Dim * (0.8f * a), 0.68f, null);
    }

    /// <summary>
    /// Draws Dim text at 0.75 scale, centred on cx, with its top at y. The lesson figures are
    /// labelled this way.
    /// </summary>
    void Label(string text, int cx, float y, float a)
    {
        Vector2 size = font.MeasureString(text) * 0.75f;
        batch.DrawString(font, text, new Vector2(cx - size.X / 2, y), Dim * a, 0, Vector2.Zero, 0.75f,
            SpriteEffects.None, 0);
    }

    /// <summary>
    /// The face is inset 2 pixels at the top and sides and 4 at the bottom, which leaves a thicker
    /// lower rim. The top third of the face gets a faint white sheen.
    /// </summary>
    void Key(Rectangle r, string name, bool lit, float a)
    {
        // An un-pressed key still shows its rim, so the line reads as a key and not a label.
        Color rim = lit ? Accent : Ink * 0.75f;
        batch.Draw(pixel, r, rim * a);
        Rectangle face = new(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 6);
        batch.Draw(pixel, face, (lit ? new Color(70, 58, 26, 240) : KeyFace) * a);
        batch.Draw(pixel, new Rectangle(face.X, face.Y, face.Width, face.Height / 3), Color.White * (0.06f * a));
        // Long names shrink to fit 12 pixels inside the key, never above 0.95. A 60-pixel name on
        // a 48-pixel key draws at 36 / 60 = 0.6. The Max(1, …) guard covers an empty name.
        float scale = MathF.Min(0.95f, (r.Width - 12) / MathF.Max(1f, font.MeasureString(name).X));
        Vector2 label = font.MeasureString(name) * scale;
        batch.DrawString(font, name, new Vector2(r.Center.X - label.X / 2, face.Center.Y - label.Y / 2),
            (lit ? Accent : Ink) * a, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
    }

    /// <summary>A filled circle of the given radius, drawn from the disc texture.</summary>
    void Disc(Vector2 center, float radius, Color color)
        => batch.Draw(disc, center, null, color, 0f, new Vector2(32), radius / 32f, SpriteEffects.None, 0f);

    /// <summary>
    /// Extra colours for the lesson figures, and Shade, the dark tint that Gradient fades on the
    /// title and select screens.
    /// </summary>
    static readonly Color KeyFace = new(30, 34, 58, 235);
    static readonly Color PadGreen = new(96, 186, 92);
    static readonly Color Shade = new(4, 6, 16);
    /// <summary>
    /// The lines drawn under the title on the mission select screen, one every 21 pixels.
    /// </summary>
    static readonly string[] About =
    [
        "Carry treasures across the world on your magic carpet, from Giza to Venice.",
        "Blow raiders away with gusts of wind, and beware the dark fairy Samira.",
    ];

    /// <summary>A thumbstick: its ring, and the thumb pushed out by x and y.</summary>
    void Stick(Vector2 c, float x, float y, float a, float radius = 38)
    {
        // The ring is two discs, the inner one 3 pixels smaller, which leaves a 3-pixel rim.
        Disc(c, radius, Ink * 0.75f * a);
        Disc(c, radius - 3, KeyFace * a);
        // The thumb lights when either axis passes 0.3. Each axis is clamped to ±1 and moves the
        // thumb at most half the radius, 19 pixels at the default radius of 38.
        bool thrown = MathF.Abs(x) > 0.3f || MathF.Abs(y) > 0.3f;
        Vector2 thumb = c + new Vector2(Math.Clamp(x, -1, 1), Math.Clamp(y, -1, 1)) * radius * 0.5f;
        Disc(thumb, radius * 0.45f, (thrown ? Accent : Ink * 0.85f) * a);
        Disc(thumb, radius * 0.45f - 3, (thrown ? new Color(70, 58, 26, 240) : new Color(52, 56, 84, 240)) * a);
    }

    /// <summary>A shoulder trigger: pressed, it fills from the bottom in the accent colour.</summary>
    void Trigger(Rectangle r, string name, float squeeze, float a)
    {
        // The fill rises (height − 8) × squeeze from the bottom. For the 76-pixel triggers a half
        // squeeze fills 34 pixels. A negative squeeze clamps to zero and draws no fill.
        bool pressed = squeeze > 0.3f;
        Key(r, name, pressed, a);
        int fill = (int)((r.Height - 8) * Math.Clamp(squeeze, 0f, 1f));
        if (fill > 0)
        {
            batch.Draw(pixel, new Rectangle(r.X + 2, r.Bottom - 6 - fill, r.Width - 4, fill),
                Accent * 0.35f * a);
        }
    }

    /// <summary>
    /// A round pad button: a 26-pixel accent or ink rim around a 23-pixel disc in the button
    /// colour, dimmed to 0.75 while not pressed, with the name in white at its centre.
    /// </summary>
    void PadButton(Vector2 c, string name, Color color, bool lit, float a)
    {
        Disc(c, 26, (lit ? Accent : Ink * 0.75f) * a);
        Disc(c, 23, (lit ? color : color * 0.75f) * a);
        Vector2 size = font.MeasureString(name);
        batch.DrawString(font, name, c - size / 2, Color.White * a);
    }

    /// <summary>
    /// A mouse outline whose top-left quarter lights when firing. The split line is 2/5 of the way
    /// down, 26 pixels on the 66-pixel icon, using integer division.
    /// </summary>
    void MouseIcon(Rectangle r, bool lit, float a)
    {
        batch.Draw(pixel, r, Ink * 0.75f * a);
        Rectangle shell = new(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
        batch.Draw(pixel, shell, KeyFace * a);
        int parting = r.Y + r.Height * 2 / 5;
        batch.Draw(pixel, new Rectangle(shell.X, shell.Y, shell.Width / 2 - 1, parting - shell.Y),
            (lit ? Accent : new Color(60, 64, 92, 240)) * a);
        batch.Draw(pixel, new Rectangle(r.X, parting, r.Width, 2), Ink * 0.75f * a);
        batch.Draw(pixel, new Rectangle(r.Center.X - 1, r.Y, 2, parting - r.Y), Ink * 0.75f * a);
        Label("click", r.Center.X, r.Bottom + 2, a);
    }

    /// <summary>
    /// The gauge runs from speed 0 to 30. The green band covers speeds up to
    /// MissionSession.HoverSpeed, and the marker is clamped to the gauge ends.
    /// </summary>
    void SpeedGauge(Rectangle r, float speed, float a)
    {
        batch.Draw(pixel, r, new Color(0, 0, 0, 140) * a);
        // The quiet band of speeds, then the carpet's own speed.
        int band = (int)(r.Width * MissionSession.HoverSpeed / 30f);
        batch.Draw(pixel, new Rectangle(r.X, r.Y, band, r.Height), Good * 0.55f * a);
        // The comparison is inclusive, so a speed exactly equal to HoverSpeed already counts as
        // slow enough and the marker turns green.
        bool quiet = speed <= MissionSession.HoverSpeed;
        int dot = r.X + (int)(r.Width * Math.Clamp(speed / 30f, 0f, 1f));
        batch.Draw(pixel, new Rectangle(dot - 2, r.Y - 6, 4, r.Height + 12), (quiet ? Good : Accent) * a);
        Label(quiet ? "slow enough: hold steady" : "too fast", r.Center.X, r.Bottom + 8, a);
    }

    /// <summary>
    /// Two 4-pixel strokes: a short one down to the right, then a long one up to the right, forming
    /// a check mark.
    /// </summary>
    void Tick(Vector2 at, float a)
    {
        Line(at + new Vector2(-12, 0), at + new Vector2(-4, 9), 4, Good * a);
        Line(at + new Vector2(-5, 9), at + new Vector2(12, -10), 4, Good * a);
    }

    /// <summary>Where the mouse is now, for buttons that can be clicked.</summary>
    public Point Mouse { get; set; }

    /// <summary>Clickable buttons found while drawing, and what each one does.</summary>
    public List<(Rectangle Area, HudAction Action)> Buttons { get; } = [];

    /// <summary>
    /// Lays the items out as one centred row, with the width of five spaces between items. Total
    /// width is the sum of the scaled item widths plus (n − 1) gaps, and x starts half of that left
    /// of the centre of r.
    /// </summary>
    void Hints(Rectangle r, float y, float scale, Color color,
        params (string Text, HudAction? Action)[] items)
    {
        float gap = font.MeasureString("     ").X * scale;
        float total = items.Sum(i => font.MeasureString(i.Text).X * scale) + gap * (items.Length - 1);
        float x = r.Center.X - total / 2;
        foreach ((string text, HudAction? action) in items)
        {
            Vector2 size = font.MeasureString(text) * scale;
            Color ink = color;
            // Only items with an action become buttons. The hit area is the text padded 6 pixels
            // sideways and 3 pixels vertically, added to Buttons in drawing order.
            if (action is { } a)
            {
                Rectangle area = new((int)x - 6, (int)y - 3, (int)size.X + 12, (int)size.Y + 6);
                Buttons.Add((area, a));
                // Hover uses the Mouse property set by the caller, not live input. On hover the
                // item gets a faint wash, an accent underline and accent text.
                if (area.Contains(Mouse))
                {
                    batch.Draw(pixel, area, Color.White * 0.08f);
                    batch.Draw(pixel, new Rectangle((int)x, (int)(y + size.Y - 1), (int)size.X, 2), Accent);
                    ink = Accent;
                }
            }
            batch.DrawString(font, text, new Vector2(x, y), ink, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
            x += size.X + gap;
        }
    }

    /// <summary>
    /// In a duel the meter tracks the pilot's LifeForce, and otherwise it tracks the mission's
    /// cargo.
    /// </summary>
    static string ConditionLabel(MissionSession session) =>
        session.Dueling ? "LifeForce" : session.Definition.Cargo;

    /// <summary>
    /// Cargo names are shouted in capitals on the meter, so "Amber" shows as AMBER, but the word
    /// LifeForce keeps its mixed case.
    /// </summary>
    static string MeterLabel(string name) =>
        name == "LifeForce" ? name : name.ToUpperInvariant();

    /// <summary>The same rows, each cut where it will not fit the panel. The title and briefing cut their
    /// own lines into a list to be drawn; the mission panel draws its lines in a loop and sums their
    /// heights for the box, so it takes its rows in pieces instead.</summary>
    List<(string Text, Color Color, float Scale)> Wrapped(
        List<(string Text, Color Color, float Scale)> rows, float width)
    {
        // Each input row becomes one or more rows with the same colour and scale. A word is only
        // moved to a new row when the current row already has text, so a single word wider than
        // the width stays whole.
        List<(string Text, Color Color, float Scale)> cut = new(rows.Count);
        foreach ((string text, Color color, float scale) in rows)
        {
            // Splitting on single spaces keeps empty pieces where spaces repeat. An empty text
            // still yields one empty row, which keeps its height in the panel.
            string line = "";
            foreach (string word in text.Split(' '))
            {
                string join = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureString(join).X * scale > width)
                {
                    cut.Add((line, color, scale));
                    line = word;
                }
                else
                {
                    line = join;
                }
            }
            cut.Add((line, color, scale));
        }
        return cut;
    }

    void MissionPanel(Viewport vp, MissionSession session)
    {
        // The panel is 330 wide, pinned 16 pixels from the right and top edges. Text is indented
        // 12 pixels, which is why rows wrap at 306 and bars are 306 wide.
        int x = vp.Width - 330 - 16, y = 16;
        Objective? current = session.Current;
        List<(string Text, Color Color, float Scale)> lines =
        [
            ($"MISSION {session.Definition.Number}", Accent, 0.8f),
            (session.Definition.Title, Ink, 1f),
        ];
        // During a wave the panel counts the raiders left, with "raider" or "raiders" by count.
        // Between waves it counts down to the next wave, rounded up to whole seconds. After the
        // last wave neither line appears.
        if (session.Defending)
        {
            if (session.WaveActive)
            {
                lines.Add(($"WAVE {session.WaveNumber} OF {session.WaveCount}  -  " +
                    $"{session.RaidersLeft} raider{(session.RaidersLeft == 1 ? "" : "s")}", Danger, .9f));
            }
            else if (session.WaveNumber < session.WaveCount)
            {
                lines.Add(($"Raiders coming: wave {session.WaveNumber + 1} of {session.WaveCount} in " +
                    $"{MathF.Ceiling(session.NextWaveIn):0} s", Accent, .9f));
            }
        }
        // A portal, when present, takes the place of the current objective as the thing to fly to.
        if (session.Portal is { } gate)
        {
            lines.Add(("Fly into the portal  -  " + Distance(session.DistanceToTarget), Ink, .9f));
            // Say where it goes, so a pilot can choose.
            MissionDefinition? next = Missions.Find(session.Definition.LeadsTo(gate.Ending) ?? "");
            // A null lead is looked up as an empty id. When Find gives no mission, the second line
            // only says it leads onward.
            lines.Add((next is not null ? "It leads to " + Leads(next) : "It leads onward", Dim, .8f));
        }
        else if (current is not null)
        {
            lines.Add(($"{current.Label}  -  {Distance(session.DistanceToTarget)}", Ink, .9f));
            // The zone advice covers too fast, too high, too low and hovering. Any other status
            // falls back to the objective's own hint.
            string advice = session.Zone switch
            {
                ZoneStatus.TooFast => "Too fast - slow down to hover",
                ZoneStatus.TooHigh => "Too high - drop lower",
                ZoneStatus.TooLow => "Too low - rise higher",
                ZoneStatus.Hovering =>
                    current.Kind == ObjectiveKind.Pickup ? "Hold steady... loading" : "Hold steady... delivering",
                _ => current.Hint,
            };
            // The three out-of-zone warnings use the accent colour. Hovering and plain hints use
            // Dim.
            lines.Add((advice,
                session.Zone is ZoneStatus.TooFast or ZoneStatus.TooHigh or ZoneStatus.TooLow ? Accent : Dim, .8f));
        }
        // Appears only after at least one false door has been taken.
        if (session.Loops > 0)
        {
            lines.Add(($"False doors taken: {session.Loops}", Accent, .8f));
        }
        // The duel has three stages: shielded, fighting with a hit count out of the plan's total,
        // and freed. While the sorceress is Shaken a warning to dodge is added.
        if (session.Definition.Duel is { } duelPlan)
        {
            if (session.SorceressShielded)
            {
                lines.Add((duelPlan.Name + " waits behind her shield", Dim, .8f));
            }
            else
            {
                if (session.Dueling && session.Sorceress is not null)
                {
                    lines.Add(($"HITS {session.SorceressHits} OF {duelPlan.Hits}", Good, .9f));
                    if (session.Sorceress.Shaken)
                    {
                        lines.Add(("She is warded - dodge, and wait for it to fade", Danger, .8f));
                    }
                }
                else if (session.SorceressFreed)
                {
                    lines.Add((duelPlan.Name + " is free", Accent, .9f));
                }
            }
        }
        // A chase needs both a live fugitive and a chase plan. The second line turns red when he
        // has shaken the pilot or is within 1200 of his portal.
        if (session.Fugitive is { } fugitive && session.Definition.Chase is { } chasePlan)
        {
            lines.Add(($"HITS {session.ThiefHits} OF {chasePlan.Hits}", Good, .9f));
            float away = session.ThiefToPortal;
            lines.Add((fugitive.Shaken ? "He has shaken you off - stay on his tail" :
                $"He is {Distance(away)} from his portal", fugitive.Shaken || away < 1200f ? Danger : Dim, .8f));
        }
        // Rows are wrapped before the height is summed, so long advice or titles grow the box
        // instead of overflowing it.
        lines = Wrapped(lines, 306);
        // Height is 14 + Σ(int)(24 × scale) + 14 for a hover bar + 34 per meter + 24 for the
        // footer. Rows at scales 0.8, 1, 0.9 and 0.8 give 19 + 24 + 21 + 19 = 83, so 121 pixels
        // without bars.
        int height = 14 + lines.Sum(r => (int)(24 * r.Scale)) +
            (session.HoverProgress > 0 ? 14 : 0) + (session.Hunted ? 34 : 0) + (session.Defending ? 34 : 0) + 24;
        Box(new Rectangle(x, y, 330, height));
        float lineY = y + 8;
        foreach ((string text, Color color, float scale) in lines)
        {
            batch.DrawString(font, text, new Vector2(x + 12, lineY), color, 0, Vector2.Zero, scale,
                SpriteEffects.None, 0);
            lineY += 24 * scale;
        }

        // The hover progress bar appears while loading or unloading is under way, and pushes the
        // later rows down 14 pixels.
        if (session.HoverProgress > 0)
        {
            Bar(new Rectangle(x + 12, (int)lineY + 2, 306, 8), session.HoverProgress, Accent);
            lineY += 14;
        }

        // Condition is read on a 0 to 100 scale. Above 60 it is green, above 30 accent, otherwise
        // red, and it is divided by 100 for the bar. 45 shows in accent with the bar 45% full.
        if (session.Hunted)
        {
            // The cargo's condition, or the pilot's LifeForce in a duel.
            Color meter = session.Condition > 60 ? Good : session.Condition > 30 ? Accent : Danger;
            batch.DrawString(font, $"{MeterLabel(ConditionLabel(session))}  {session.Condition:0}%",
                new Vector2(x + 12, lineY + 2), meter, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            Bar(new Rectangle(x + 12, (int)lineY + 24, 306, 8), session.Condition / 100, meter);
            lineY += 34;
        }

        // The guarded target's health uses the same colour thresholds and scale as the condition
        // meter, under the defence plan's Guarding name.
        if (session.Defending)
        {
            Color meter = session.GuardHealth > 60 ? Good : session.GuardHealth > 30 ? Accent : Danger;
            batch.DrawString(font, $"{session.Definition.Defense.Guarding.ToUpperInvariant()}  {session.GuardHealth:0}%",
                new Vector2(x + 12, lineY + 2), meter, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            Bar(new Rectangle(x + 12, (int)lineY + 24, 306, 8), session.GuardHealth / 100, meter);
            lineY += 34;
        }

        // The footer always ends the panel, wherever the optional bars left lineY.
        batch.DrawString(font,
            $"Gems {session.GemsCollected}/{session.GemsTotal}    Time {Clock(session.Elapsed)}    Downed {session.EnemiesDowned}",
            new Vector2(x + 12, lineY + 2), Dim, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
    }

    /// <summary>
    /// The target marker colour depends on the portal or objective. A portal that ends by giving
    /// the cargo away is drawn in Nightshade and other portals in PortalInk. Pickups use the
    /// accent, fights use Danger, and any other objective uses teal.
    /// </summary>
    void Markers(Viewport vp, MissionSession session, Matrix viewProjection)
    {
        if (session.TargetPosition is { } target && session.Nymph?.StopsTime != true)
        {
            Color color = session.Portal is { } gate
                ? gate.Ending == Ending.GaveAway ? Nightshade : PortalInk
                : session.Current?.Kind switch
                {
                    ObjectiveKind.Pickup => Accent,
                    ObjectiveKind.Defend or ObjectiveKind.Chase or ObjectiveKind.Duel => Danger,
                    _ => new Color(0x6e, 0xe6, 0xd2),
                };
            // The marker sits 4 units above the target. An accent-sized diamond with a smaller
            // Panel diamond inside reads as a ring, with the distance below it. Behind the camera
            // or near an edge, an arrow on the screen border points to it instead.
            if (Project(vp, target + Vector3.Up * 4, viewProjection, out Vector2 at, out bool onScreen) && onScreen)
            {
                Diamond(at, 16, color);
                Diamond(at, 9, Panel);
                string label = Distance(session.DistanceToTarget);
                Vector2 size = font.MeasureString(label) * 0.8f;
                batch.DrawString(font, label, at + new Vector2(-size.X / 2, 14), color, 0, Vector2.Zero, 0.8f,
                    SpriteEffects.None, 0);
            }
            else
            {
                EdgeArrow(vp, at, color, 18);
            }
        }

        // Exit portals are marked only while on screen and get no edge arrows, so only the current
        // target is pointed to from off screen.
        foreach (Portal portal in session.Exits)
        {
            if (Project(vp, portal.Position, viewProjection, out Vector2 at, out bool onScreen) && onScreen)
            {
                Diamond(at, 14, PortalInk);
                Diamond(at, 7, Panel);
            }
        }

        // Threats stay marked even when you cannot see them.
        Vector3 eye = session.Flight.Player.Eye;
        foreach (Enemy enemy in session.Enemies)
        {
            if (enemy.State is EnemyState.Knocked or EnemyState.Flee || Vector3.Distance(enemy.Position, eye) > 350f)
            {
                continue;
            }
            if (Project(vp, enemy.Position + Vector3.Up * 2.5f, viewProjection, out Vector2 at, out bool onScreen) &&
                onScreen)
            {
                // An angle of π/2 puts the chevron's tails above its tip, so it points down at a
                // spot 2.5 units above the enemy.
                Chevron(at, MathF.PI / 2, 9, Danger);
            }
            else if (enemy.Kind is not (EnemyKind.Thief or EnemyKind.Vulture) ||
                enemy.State == EnemyState.Dive)
            {
                EdgeArrow(vp, at, Danger, 11);
            }
        }
    }

    /// <summary>
    /// The panel is at most 760 wide and its height is 160 + lines × 24 + 26 if there is a best.
    /// Six lines with a best give 330. Its top never goes above 20 pixels, so a tall briefing runs
    /// off the bottom rather than the top.
    /// </summary>
    void Briefing(Viewport vp, MissionDefinition m, MissionBest? best)
    {
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(8, 10, 20, 90));
        int width = Math.Min(760, vp.Width - 40);
        List<string> lines = Wrap(m.Briefing, width - 48, 0.9f);
        int height = 160 + lines.Count * 24 + (best is null ? 0 : 26);
        Rectangle panel = new((vp.Width - width) / 2, Math.Max(20, (vp.Height - height) / 2), width, height);
        Box(panel);
        float y = panel.Y + 18;
        batch.DrawString(font, $"MISSION {m.Number}", new Vector2(panel.X + 24, y), Accent, 0, Vector2.Zero, 0.85f, SpriteEffects.None, 0);
        y += 24;
        batch.DrawString(headingFont, m.Title, new Vector2(panel.X + 22, y), Ink, 0, Vector2.Zero, 1.1f, SpriteEffects.None, 0);
        y += 50;
        foreach (string line in lines)
        {
            batch.DrawString(font, line, new Vector2(panel.X + 24, y), Ink, 0, Vector2.Zero, 0.9f, SpriteEffects.None, 0);
            y += 24;
        }
        if (best is not null)
        {
            batch.DrawString(font, $"Best: {best.Score} points, {best.Stars} star{(best.Stars == 1 ? "" : "s")}, {Clock(best.Seconds)}",
                new Vector2(panel.X + 24, y + 4), Dim, 0, Vector2.Zero, 0.85f, SpriteEffects.None, 0);
            y += 26;
        }
        // The goal line is tested in order: survival, chase, duel, then the default. A mission
        // with more than one of these plans gets the first match.
        string focus = m.Survival is not null ? "Head for the portals: only one leads out"
            : m.Chase is not null ? "Follow the red beacon to the thief, and gust him down"
            : m.Duel is not null ? "Hover before St Mark's to set the Rose, then gust Samira down"
            : "Follow the beacon, then hover slowly to load and deliver";
        batch.DrawString(font, K(KeyOf(BindAction.Gust) + " / left click", "A / RB") + ": wind gust     " + focus, new Vector2(panel.X + 24, y + 10),
            Dim, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
        // Both hints are clickable: beginning the mission, or going back to the mission list.
        Hints(panel, panel.Bottom - 34, 1f, Accent,
            (K("Press Enter to begin", "Press A to begin"), HudAction.Begin),
            (K("Esc: back to missions", "B: back to missions"), HudAction.Missions));
    }

    /// <summary>Screen rows of the offer's two options, for the mouse to point at.</summary>
    public Rectangle[] ChoiceRows { get; private set; } = [];

    void Offer(Viewport vp, NymphPlan plan, string cargo)
    {
        // The panel is at most 680 wide, sits 24 pixels above the bottom, and its height is 74 +
        // lines × 24 + 88 for the two options + 30. Three lines of offer give 264.
        int width = Math.Min(680, vp.Width - 40);
        List<string> lines = Wrap("\"" + plan.Offer + "\"", width - 48, 0.9f);
        int height = 74 + lines.Count * 24 + (2 * 44) + 30;
        Rectangle panel = new((vp.Width - width) / 2, vp.Height - height - 24, width, height);
        Box(panel);
        batch.Draw(pixel, new Rectangle(panel.X, panel.Y, panel.Width, 3), Nightshade);
        float y = panel.Y + 14;
        batch.DrawString(font, plan.Name.ToUpperInvariant(), new Vector2(panel.X + 24, y), Nightshade, 0, Vector2.Zero, 0.85f,
            SpriteEffects.None, 0);
        y += 32;
        foreach (string line in lines)
        {
            batch.DrawString(font, line, new Vector2(panel.X + 24, y), Ink, 0, Vector2.Zero, 0.9f, SpriteEffects.None, 0);
            y += 24;
        }
        y += 10;
        // Option 0 is always the give answer and option 1 the refuse answer. ChoiceRows, the key
        // labels 1/X and 2/Y, and the diamond colours all follow that order.
        string[] options = [plan.Give, plan.Refuse];
        Rectangle[] rows = new Rectangle[options.Length];
        for (int i = 0; i < options.Length; i++)
        {
            Rectangle option = new(panel.X + 18, (int)y, width - 36, 38);
            rows[i] = option;
            // The option highlight reads the mouse position from the input state at draw time.
            bool picked = option.Contains(Microsoft.Xna.Framework.Input.Mouse.GetState().Position);
            batch.Draw(pixel, option, picked ? new Color(60, 52, 30, 200) : new Color(0, 0, 0, 70));
            Diamond(new Vector2(option.X + 22, option.Center.Y), 26, i == 0 ? Nightshade : Accent);
            // Keyboard answers are numbered from 1, and the pad uses X for the first option and Y
            // for the second.
            string key = Pad ? (i == 0 ? "X" : "Y") : (i + 1).ToString();
            Vector2 keySize = font.MeasureString(key) * 0.8f;
            batch.DrawString(font, key, new Vector2(option.X + 22 - keySize.X / 2, option.Center.Y - keySize.Y / 2),
                new Color(30, 24, 12), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            batch.DrawString(font, options[i], new Vector2(option.X + 48, option.Y + 7), Ink);
            y += 44;
        }
        ChoiceRows = rows;
        Centered(panel, panel.Bottom - 26, K("Press 1 or 2, or click.", "Press X or Y.") +
            "  Time stands still until you answer.", Dim, 0.75f);
    }

    void Complete(Viewport vp, MissionSession session, bool newBest)
    {
        // With no result yet there is nothing to show, and the frame draws no result panel.
        MissionResult? result = session.Result;
        if (result is null)
        {
            return;
        }
        MissionDefinition? next = Missions.Find(session.Definition.LeadsTo(result.Ending) ?? "");
        DefenseOutcome? defense = result.Defense;
        // The base height is 330. It grows 26 when a next mission is named and 24 when there is a
        // defence outcome, leaving room for the extra line and row.
        Rectangle panel = CenterBox(vp, 460, 330 + (next is not null ? 26 : 0) + (defense is not null ? 24 : 0));
        Centered(panel, panel.Y + 14, "Mission Complete", Good, 1.05f, headingFont);
        // The mission's own epilogue wins. Otherwise the first match applies: a defence, cargo
        // given away, survival, chase, or the cargo brought home.
        string epilogue = session.Definition.Epilogue ??
            (defense is not null ? "The raiders are driven off." :
                result.Ending == Ending.GaveAway
                    ? "You gave the " + session.Definition.Cargo.ToLowerInvariant() + " to the serpent nymph."
                    : session.Definition.Survival is not null ? "You found the true door out of the storm."
                    : session.Definition.Chase is not null ? "The thief is caught, and the Rose is yours."
                    : "The " + session.Definition.Cargo.ToLowerInvariant() + " is home.");
        Centered(panel, panel.Y + 58, epilogue, Dim, 0.9f);
        // Three diamonds 46 pixels apart, centred. The first result.Stars are accent and the rest
        // grey, so two stars light the left and middle ones.
        for (int i = 0; i < 3; i++)
        {
            Color color = i < result.Stars ? Accent : new Color(80, 80, 90, 200);
            Diamond(new Vector2(panel.Center.X + (i - 1) * 46, panel.Y + 112), 30, color);
        }
        // Defence results add a row for the guarded target. Labels are left-aligned in 17 columns,
        // so a cargo named "Amber" is followed by 12 spaces before its percentage.
        string[] rows = defense is null
            ?
            [
                $"Score        {result.Score}",
                $"Time         {Clock(result.Seconds)}  (par {Clock(session.Definition.ParSeconds)})",
                session.Definition.Cargo == "LifeForce" || session.Definition.Duel is not null
                    ? $"LifeForce    {result.Condition:0}%"
                    : $"Condition    {result.Condition:0}%",
                $"Gems         {result.Gems} / {result.GemsTotal}",
                $"Downed       {result.Downed}",
            ]
            :
            [
                $"Score            {result.Score}",
                $"Time             {Clock(result.Seconds)}  (par {Clock(session.Definition.ParSeconds)})",
                $"{session.Definition.Cargo,-17}{result.Condition:0}%",
                $"{session.Definition.Defense.Guarding,-17}{defense.Health:0}%",
                $"Gems             {result.Gems} / {result.GemsTotal}",
                $"Downed           {result.Downed}",
            ];
        float rowY = panel.Y + 146;
        foreach (string row in rows)
        {
            batch.DrawString(font, row, new Vector2(panel.X + 70, rowY), Ink, 0, Vector2.Zero, 0.9f, SpriteEffects.None, 0);
            rowY += 24;
        }
        // "New best!" moves up 26 pixels when the portal line also needs the space above the
        // hints.
        if (newBest)
        {
            Centered(panel, panel.Bottom - (next is not null ? 84 : 58), "New best!", Accent, 0.9f);
        }
        // When a portal leads on, the hints offer to go on, replay or return to missions. Without
        // one, replay takes Enter.
        if (next is not null)
        {
            Centered(panel, panel.Bottom - 58, "The portal leads to " + Leads(next),
                result.Ending == Ending.GaveAway ? Nightshade : PortalInk, 0.85f);
            Hints(panel, panel.Bottom - 32, 0.85f, Ink,
                (K("Enter: go on", "A: go on"), HudAction.GoOn),
                (K("R: fly it again", "Y: fly it again"), HudAction.Replay),
                (K("Esc: missions", "B: missions"), HudAction.Missions));
        }
        else
        {
            Hints(panel, panel.Bottom - 32, 0.85f, Ink,
                (K("Enter: fly it again", "A: fly it again"), HudAction.Replay),
                (K("Esc: missions", "B: missions"), HudAction.Missions));
        }
    }

    void Failed(Viewport vp, MissionSession session)
    {
        Rectangle panel = CenterBox(vp, 520, 170);
        Centered(panel, panel.Y + 16, "Mission Failed", Danger, 1.05f, headingFont);
        // A null reason leaves the middle of the panel empty.
        Centered(panel, panel.Y + 68, session.FailReason ?? "", Ink, 0.9f);
        Hints(panel, panel.Bottom - 38, 0.85f, Ink,
            (K("Enter: try again", "A: try again"), HudAction.Replay),
            (K("Esc: missions", "B: missions"), HudAction.Missions));
    }

    /// <summary>
    /// Text at 1.6 scale, centred on screen, in a box padded 24 pixels sideways and 14 vertically.
    /// </summary>
    void Banner(Viewport vp, string text, Color color)
    {
        // A banner hanging in the middle of the picture.
        Vector2 size = font.MeasureString(text) * 1.6f;
        Vector2 at = new((vp.Width - size.X) / 2, (vp.Height - size.Y) / 2);
        Box(new Rectangle((int)at.X - 24, (int)at.Y - 14, (int)size.X + 48, (int)size.Y + 28));
        batch.DrawString(font, text, at, color, 0, Vector2.Zero, 1.6f, SpriteEffects.None, 0);
    }

    /// <summary>The place and time of day each region shows, in words.</summary>
    public static string Setting(Region region) => region switch
    {
        Region.Egypt => "Giza and the cities of the Nile, in the afternoon sun",
        Region.Bay => "San Francisco Bay, on a bright afternoon",
        Region.Moor => "Salisbury Plain, at midnight in a storm",
        Region.Harbor => "New York Harbor, on a clear afternoon",
        Region.Paris => "Paris, at dusk in falling snow",
        Region.Venice => "Venice, by moonlight",
        _ => "",
    };

    void Gradient(Rectangle r, Color from, Color to)
    {
        // Drawn as one filled column the height of the rectangle, so the colour runs down it.
        bool fadeUp = from.A >= to.A;
        Color solid = fadeUp ? from : to;
        batch.Draw(ramp, r, null, solid, 0f, Vector2.Zero, fadeUp ? SpriteEffects.None : SpriteEffects.FlipVertically, 0f);
    }

    /// <summary>First and last inked rows of a line, so a title can sit by its ornament where the glyphs
    /// are instead of where the font block starts.</summary>
    static (float Top, float Bottom) InkRows(SpriteFont font, string text)
    {
        // Cropping.Y is a glyph's offset from the top of the line, so its ink runs from there down
        // the height of its texture rectangle.
        Dictionary<char, SpriteFont.Glyph> glyphs = font.GetGlyphs();
        float top = float.MaxValue, bottom = 0f;
        foreach (char character in text)
        {
            // Spaces and characters the font lacks are skipped. If nothing is left, the whole line
            // height is returned, (0, LineSpacing).
            if (character == ' ' || !glyphs.TryGetValue(character, out SpriteFont.Glyph glyph))
            {
                continue;
            }
            top = MathF.Min(top, glyph.Cropping.Y);
            bottom = MathF.Max(bottom, glyph.Cropping.Y + glyph.BoundsInTexture.Height);
        }
        return top == float.MaxValue ? (0f, font.LineSpacing) : (top, bottom);
    }

    /// <summary>
    /// The scale fits the text to the given height unless that would pass 80% of the screen width.
    /// With a 108-pixel line, a height of 216 and a 600-pixel name on a 1280 screen, the scale is
    /// min(2, 1.71) = 1.71.
    /// </summary>
    float Title(Viewport vp, float centerY, float height, float alpha,
        string name = "Sky Carpet")
    {
        Vector2 size = titleFont.MeasureString(name);
        float scale = MathF.Min(height / size.Y, vp.Width * 0.8f / size.X);
        Vector2 at = new((vp.Width - size.X * scale) / 2, centerY - size.Y * scale / 2);
        // The shadow is offset (3, 4) × scale, so it grows with the title.
        batch.DrawString(titleFont, name, at + new Vector2(3, 4) * scale, Color.Black * (0.55f * alpha),
            0, Vector2.Zero, scale, SpriteEffects.None, 0);
        batch.DrawString(titleFont, name, at, Accent * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        // Where the title's own ink ends, for whatever is drawn beneath it.
        return at.Y + InkRows(titleFont, name).Bottom * scale;
    }

    const string SubtitleText = "The  Samira Chronicles";

    /// <summary>
    /// The subtitle is scaled by height alone. It is placed so its inked top, not the font box,
    /// lands at top, which keeps the gap below the title even.
    /// </summary>
    float Subtitle(Viewport vp, float top, float height, float alpha)
    {
        Vector2 box = titleFont.MeasureString(SubtitleText);
        float scale = height / box.Y;
        (float inkTop, float inkBottom) = InkRows(titleFont, SubtitleText);
        Vector2 at = new((vp.Width - box.X * scale) / 2, top - inkTop * scale);
        batch.DrawString(titleFont, SubtitleText, at + new Vector2(2, 3) * scale, Color.Black * (0.55f * alpha),
            0, Vector2.Zero, scale, SpriteEffects.None, 0);
        batch.DrawString(titleFont, SubtitleText, at, Ink * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        return at.Y + inkBottom * scale;
    }

    const string FullTitle = "Sky Carpet: The Samira Chronicles";
    const string Tagline = "A magic carpet flight across some of the world's great landmarks";

    /// <summary>
    /// Two 2-pixel rules, each halfWidth − 14 long, leave a 28-pixel gap at the centre for a
    /// 12-pixel diamond.
    /// </summary>
    void Ornament(Viewport vp, float y, float halfWidth, float alpha)
    {
        int center = vp.Width / 2;
        batch.Draw(pixel, new Rectangle(center - (int)halfWidth, (int)y, (int)halfWidth - 14, 2), Accent * (0.8f * alpha));
        batch.Draw(pixel, new Rectangle(center + 14, (int)y, (int)halfWidth - 14, 2), Accent * (0.8f * alpha));
        Diamond(new Vector2(center, y + 1), 12, Accent * alpha);
    }

    /// <summary>
    /// The title screen layers a black fade, darkening gradients at the top and bottom, the title
    /// stack, prompts and buttons, then any settings, controls or key prompt panels.
    /// </summary>
    public void DrawSplash(Region region, float age, float fade, string? update = null,
        SettingsPanel? settings = null)
    {
        Viewport vp = graphics.Viewport;
        batch.Begin(samplerState: SamplerState.LinearClamp, blendState: BlendState.AlphaBlend);
        Buttons.Clear();
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * fade);
        // The top gradient covers the upper half and is darkest at the very top. The bottom one
        // covers the lowest 38% and darkens downward, which leaves the middle band clear.
        Gradient(new Rectangle(0, 0, vp.Width, (int)(vp.Height * 0.5f)), Shade * 0.85f, Shade * 0f);
        Gradient(new Rectangle(0, (int)(vp.Height * 0.62f), vp.Width, vp.Height - (int)(vp.Height * 0.62f)),
            Shade * 0f, Shade * 0.85f);

        // The title appears between ages 0.4 and 2.0 seconds. At 1.2 seconds appearance is 0.5.
        float appearance = Math.Clamp((age - 0.4f) / 1.6f, 0, 1);
        // Each element returns where its ink ends, and the next is placed from that. The subtitle
        // goes 1% of the height below the title and the ornament 12 pixels below the subtitle.
        float rule = Title(vp, vp.Height * 0.2f, vp.Height * 0.3f, appearance, "Sky Carpet");
        rule = Subtitle(vp, rule + vp.Height * 0.01f, vp.Height * 0.11f, appearance);
        Ornament(vp, rule + 12, Math.Min(260, vp.Width * 0.3f), appearance);
        // After the shift of 6, the tagline sits 28 pixels below the subtitle's ink, clear of the
        // ornament drawn at 12.
        rule += 6;
        Shadowed(new Rectangle(0, 0, vp.Width, 0), rule + 22, Tagline, Ink * appearance, 1.1f);
        // The prompt fades in between 1.6 and 2.6 seconds, then pulses between 0.6 and 1.0 as 0.8
        // + 0.2·sin(3·age).
        float pressBlink = Math.Clamp((age - 1.6f) / 1f, 0, 1) * (0.8f + 0.2f * MathF.Sin(age * 3f));
        Shadowed(new Rectangle(0, 0, vp.Width, 0), vp.Height * 0.74f, K("Press Enter or click to begin", "Press A to begin"), Accent * pressBlink, 1.15f);
        // The setting line also fades out with the black cover, through its (1 − fade) factor.
        Shadowed(new Rectangle(0, 0, vp.Width, 0), vp.Height - 66, Setting(region), Ink * appearance * (1 - fade), 0.9f);
        // Every footer item here carries an action, so all of them can be clicked.
        Hints(new Rectangle(0, 0, vp.Width, 0), vp.Height - 36, 0.8f, Ink * appearance,
            ("F11 fullscreen", HudAction.Fullscreen), ("M mute", HudAction.Mute),
            (K("O settings", "Y settings"), HudAction.Settings), (K("Esc quit", "B quit"), HudAction.Quit));

        string version = "Version " + UpdateCheck.RunningText;
        Vector2 stamp = font.MeasureString(version) * 0.7f;
        batch.DrawString(font, version, new Vector2(vp.Width - stamp.X - 16, vp.Height - 32), Dim * appearance,
            0, Vector2.Zero, 0.7f, SpriteEffects.None, 0);

        if (update is not null)
        {
            // The update line is a centred clickable button 44 pixels under the start prompt. It
            // pulses with the prompt.
            ShadowedButton(new Rectangle(0, 0, vp.Width, 0), vp.Height * 0.74f + 44, update,
                Good * pressBlink, 0.95f, HudAction.Update);
        }
        if (flash is not null && flashUntil - Environment.TickCount64 > 0)
        {
            Shadowed(new Rectangle(0, 0, vp.Width, 0), vp.Height - 100, flash,
                flashColor * Math.Min(1f, (flashUntil - Environment.TickCount64) / 400f), 0.9f);
        }
        // Settings, controls and the key prompt are painted in that order, and each clears
        // Buttons. Whichever is painted last is the only one whose hints can be clicked.
        if (settings is not null)
        {
            SettingsMenu(vp, settings);
        }
        else
        {
            SettingsRows = [];
        }
        if (Controls is not null)
        {
            ControlsMenu(vp, Controls);
        }
        else
        {
            ControlsRows = [];
        }
        if (KeyPrompt is not null)
        {
            KeyMenu(vp, KeyPrompt);
        }
        batch.End();
    }

    /// <summary>The product-key prompt: type or paste the key, then submit the form.</summary>
    public KeyPanel? KeyPrompt { get; set; }

    void KeyMenu(Viewport vp, KeyPanel panel)
    {
        // Clearing Buttons here drops the clickable items of the screen underneath while the key
        // prompt is open.
        Buttons.Clear();
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(4, 6, 16, 150));
        string text = "Type or paste the product key from the email you got when you bought " +
            "Sky Carpet. The PC needs to be online for this, once.";
        List<string> lines = Wrap(text, 540f, 0.85f);
        List<string> feedback = Wrap(panel.Message ?? "", 540f, 0.8f);
        // Height is 84 + text × 22 + 20 + 52 + 16 + max(2, feedback) × 20 + 92. Two text lines and
        // one feedback line give 348. The minimum of two feedback lines keeps the box from jumping
        // when a message appears.
        int height = 84 + lines.Count * 22 + 20 + 52 + 16 + Math.Max(2, feedback.Count) * 20 + 92;
        Rectangle box = new((vp.Width - 600) / 2, (vp.Height - height) / 2, 600, height);
        batch.Draw(pixel, box, new Color(14, 16, 34, 250));
        batch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, 3), Accent * 0.8f);
        Centered(box, box.Y + 18, "Unlock the full game", Accent, 1.05f, headingFont);

        float y = box.Y + 84;
        foreach (string line in lines)
        {
            Centered(box, y, line, Ink, 0.85f);
            y += 22;
        }
        y += 20;
        Rectangle field = new(box.X + 60, (int)y, 480, 46);
        batch.Draw(pixel, field, new Color(0, 0, 0, 160));
        batch.Draw(pixel, new Rectangle(field.X, field.Bottom - 2, field.Width, 2), Accent * 0.8f);
        // The caret blinks on a 500 ms cycle and stays off while a request is busy.
        bool blink = !panel.Busy && Environment.TickCount64 / 500 % 2 == 0;
        // With nothing typed, the dim placeholder and the blinking caret take turns. Once
        // something is typed, the text shows with a caret or a space.
        string shown = (panel.Typed.Length == 0 && !blink)
            ? "XXXXX-XXXXX-XXXXX-XXXXX"
            : panel.Typed + (blink ? "_" : " ");
        Centered(field, field.Y + 9, shown, panel.Typed.Length == 0 && !blink ? Dim * 0.5f : Ink,
            1.05f);
        // 68 is the 46-pixel field plus a 22-pixel gap before the feedback lines.
        y += 68;
        foreach (string line in feedback)
        {
            // Feedback is red after a failed attempt and dim otherwise.
            Centered(box, y, line, panel.Failed ? Danger : Dim, 0.8f);
            y += 20;
        }
        Hints(box, box.Bottom - 72, 0.85f, Ink,
            ("Enter: activate", HudAction.Activate),
            ("Ctrl+V: paste", HudAction.Paste),
            (K("Esc: back", "B: back"), HudAction.Back));
        // The two links below the form: buying a key, and having a lost one sent again.
        Hints(box, box.Bottom - 38, 0.75f, Dim,
            ("Buy a key", HudAction.Buy),
            ("Lost your key? Have it sent again", HudAction.FindKey));
    }

    /// <summary>
    /// A single centred clickable line with a drop shadow. Its hit area is padded exactly like a
    /// Hints item.
    /// </summary>
    void ShadowedButton(Rectangle r, float y, string text, Color color, float scale, HudAction action)
    {
        Vector2 size = font.MeasureString(text) * scale;
        float x = r.Center.X - size.X / 2;
        Rectangle area = new((int)x - 6, (int)y - 3, (int)size.X + 12, (int)size.Y + 6);
        Buttons.Add((area, action));
        if (area.Contains(Mouse))
        {
            batch.Draw(pixel, area, Color.White * 0.08f);
            batch.Draw(pixel, new Rectangle((int)x, (int)(y + size.Y - 1), (int)size.X, 2), Accent);
            // On hover the colour becomes the accent but keeps the alpha it was given. A fading-in
            // button at alpha 128 shows the accent at about half strength.
            color = Accent * (color.A / 255f);
        }
        Shadowed(r, y, text, color, scale);
    }

    /// <summary>Screen rows of the settings menu's rows, for the mouse to point at.</summary>
    public Rectangle[] SettingsRows { get; private set; } = [];

    void SettingsMenu(Viewport vp, SettingsPanel panel)
    {
        // The settings panel takes over clicks from the screen underneath.
        Buttons.Clear();
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(4, 6, 16, 150));
        // The row height is shared screen space clamped to 34–46. At 720 high with 8 rows it is
        // 480 / 8 = 60, so 46. At 600 high with 12 rows it is 30, so 34. Max(1, …) keeps an empty
        // row list from dividing by zero.
        int rowHeight = Math.Clamp((vp.Height - 240) / Math.Max(1, panel.Rows.Length), 34, 46);
        List<string> lines = Wrap(panel.Hint, 460f, 0.8f);
        // Space for at least three hint lines is reserved, so the panel keeps its size as the hint
        // for the chosen row changes.
        int height = 96 + panel.Rows.Length * rowHeight + 16 + Math.Max(3, lines.Count) * 20 + 50;
        Rectangle box = new((vp.Width - 520) / 2, (vp.Height - height) / 2, 520, height);
        batch.Draw(pixel, box, new Color(14, 16, 34, 250));
        batch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, 3), Accent * 0.8f);
        Centered(box, box.Y + 16, "Settings", Accent, 1.05f, headingFont);
        Rectangle[] rows = new Rectangle[panel.Rows.Length];
        for (int i = 0; i < panel.Rows.Length; i++)
        {
            Rectangle row = new(box.X + 20, box.Y + 80 + i * rowHeight, 480, rowHeight - 8);
            rows[i] = row;
            bool picked = i == panel.Choice;
            batch.Draw(pixel, row, picked ? new Color(60, 52, 30, 220) : Color.White * 0.05f);
            if (picked)
            {
                batch.Draw(pixel, new Rectangle(row.X, row.Y, 4, row.Height), Accent);
            }
            // Each row's rectangle is 8 pixels shorter than its pitch, which leaves a gap between
            // rows.
            Centered(row, row.Y + 7, panel.Rows[i], picked ? Accent : Ink, 1f);
        }
        SettingsRows = rows;
        // Hint lines start 8 pixels below the last row.
        float hintY = box.Y + 80 + panel.Rows.Length * rowHeight + 8;
        foreach (string line in lines)
        {
            Centered(box, hintY, line, Dim, 0.8f);
            hintY += 20;
        }
        Hints(box, box.Bottom - 34, 0.75f, Dim,
            (K("W / S: choose", "D-pad: choose"), null),
            (K("Enter: select", "A: select"), null),
            (K("Esc: back", "B: back"), HudAction.Back));
    }

    /// <summary>The controls editor, drawn when set.</summary>
    public ControlsPanel? Controls { get; set; }

    /// <summary>Screen rows of the controls panel, for the mouse to point at.</summary>
    public Rectangle[] ControlsRows { get; private set; } = [];

    void ControlsMenu(Viewport vp, ControlsPanel panel)
    {
        // The controls panel takes over clicks from the screen underneath.
        Buttons.Clear();
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(4, 6, 16, 150));

        // A left-aligned text helper for the three columns, unlike Centered.
        void Text(string text, int cx, float y, Color color, float scale) =>
            batch.DrawString(font, text, new Vector2(cx, y), color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);

        // count is the number of rebindable actions. Rows are those plus Reset and Back, as
        // ControlsRowCount gives.
        int count = KeyBindings.Actions.Length;
        int rows = ControlsRowCount;
        List<string> note = Wrap(panel.Hint, 580f, 0.8f);
        // Height is 108 + rows × 32 + 10 + fixed bindings × 22 + 10 + at least two note lines × 20
        // + 48.
        int height = 108 + rows * 32 + 10 + KeyBindings.Fixed.Length * 22 + 10 +
            Math.Max(2, note.Count) * 20 + 48;
        // The top is clamped to 0, so on a short window the title and first rows stay visible and
        // the foot runs off the bottom.
        Rectangle box = new((vp.Width - 640) / 2, Math.Max(0, (vp.Height - height) / 2), 640, height);
        batch.Draw(pixel, box, new Color(14, 16, 34, 250));
        batch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, 3), Accent * 0.8f);
        Centered(box, box.Y + 14, "Controls", Accent, 1.05f, headingFont);
        Centered(box, box.Y + 56, panel.PadStatus, panel.PadConnected ? Good : Danger, 0.8f);

        // Column x positions for the action name, the keyboard binding and the controller binding.
        int action = box.X + 40, kb = box.X + 250, pad = box.X + 430;
        float y = box.Y + 84;
        Text("Keyboard", kb, y, Dim, 0.75f);
        Text("Controller", pad, y, Dim, 0.75f);
        y += 24;
        // A 400 ms blink for the row that waits for a new key.
        bool blink = Environment.TickCount64 / 400 % 2 == 0;
        Rectangle[] areas = new Rectangle[rows];
        for (int i = 0; i < rows; i++)
        {
            Rectangle row = new(box.X + 20, (int)y, 600, 28);
            areas[i] = row;
            bool picked = i == panel.Choice;
            batch.Draw(pixel, row, picked ? new Color(60, 52, 30, 220) : Color.White * 0.05f);
            if (picked)
            {
                batch.Draw(pixel, new Rectangle(row.X, row.Y, 4, row.Height), Accent);
            }
            // Rows below count edit an action. Row count is Reset and the row after it is Back.
            if (i < count)
            {
                BindAction a = KeyBindings.Actions[i];
                Text(KeyBindings.Label(a), action, row.Y + 4, picked ? Accent : Ink, 0.9f);
                bool waiting = panel.Waiting == a;
                // The row that waits for a key blinks its prompt between full accent and 0.45.
                // Other rows show the current binding through KeyOf.
                Text(waiting ? "Press a key..." : KeyOf(a), kb, row.Y + 4,
                    waiting ? Accent * (blink ? 1f : 0.45f) : picked ? Accent : Ink, 0.9f);
                // The controller column dims when no controller is connected.
                Text(KeyBindings.Pad(a), pad, row.Y + 4, panel.PadConnected ? Ink : Dim, 0.9f);
            }
            else
            {
                Centered(row, row.Y + 4, i == count ? "Reset keys to defaults" : "Back",
                    picked ? Accent : Ink, 0.9f);
            }
            y += 32;
        }
        ControlsRows = areas;

        y += 10;
        // Fixed bindings are listed under the rows for reference. They have no rows and cannot be
        // selected.
        foreach ((string act, string keys, string padControl) in KeyBindings.Fixed)
        {
            Text(act, action, y, Dim, 0.8f);
            Text(keys, kb, y, Dim, 0.8f);
            Text(padControl, pad, y, Dim, 0.8f);
            y += 22;
        }
        y += 10;
        foreach (string line in note)
        {
            Centered(box, y, line, Dim, 0.8f);
            y += 20;
        }
        // While waiting for a key the hints change to a prompt and a cancel button, which reuses
        // the Back action.
        if (panel.Waiting is not null)
        {
            Hints(box, box.Bottom - 34, 0.75f, Dim,
                ("Press the new key", null), (K("Esc: cancel", "B: cancel"), HudAction.Back));
        }
        else
        {
            Hints(box, box.Bottom - 34, 0.75f, Dim,
                (K("W / S: choose", "D-pad: choose"), null),
                (K("Enter: change key", "A: change key"), null),
                (K("Esc: back", "B: back"), HudAction.Back));
        }
    }

    /// <summary>Centred text with a soft black shadow under it.</summary>
    void Shadowed(Rectangle r, float y, string text, Color color, float scale)
    {
        // The shadow's alpha follows the text's alpha times 0.75, so fading text takes its shadow
        // with it.
        Color shadow = Color.Black * (0.75f * color.A / 255f);
        // Four offset copies make a soft shadow. dx shifts the rectangle, which moves its centre
        // and so the text, and dy shifts y.
        foreach ((int dx, int dy) in new[] { (2, 2), (1, 2), (2, 1), (-1, 1) })
        {
            Centered(new Rectangle(r.X + dx, r.Y, r.Width, r.Height), y + dy, text, shadow, scale);
        }
        Centered(r, y, text, color, scale);
    }

    /// <summary>Screen rows of the mission select's entries, for the mouse to point at.</summary>
    public Rectangle[] SelectRows { get; private set; } = [];

    /// <summary>The mission select list, with the chosen mission's goals beside it. Missions later in
    /// the story show as locked; the full game's missions show as full game only, with the buy offer
    /// in the description panel. <paramref name="buy"/> is the offer of the full game, drawn over the
    /// list when set.</summary>
    public void DrawSelect(IReadOnlyList<MissionDefinition> missions,
        IReadOnlyDictionary<string, MissionBest> bests, int selected, Func<int, bool> unlocked,
        float fade, Func<int, bool> paid, string? trialNote, BuyPrompt? buy, bool canBuy)
    {
        Viewport vp = graphics.Viewport;
        batch.Begin(samplerState: SamplerState.LinearClamp, blendState: BlendState.AlphaBlend);
        Buttons.Clear();
        // The black fade covers the whole screen, and a light tint dims the scene behind so the
        // list reads over it.
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * fade);
        // Dim the picture behind so the list reads over it.
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(8, 10, 20, 40));
        Gradient(new Rectangle(0, 0, vp.Width, (int)(vp.Height * 0.4f)), Shade * 0.8f, Shade * 0f);
        const float topLine = 0.075f, topHeight = 0.13f;
        Rectangle panelArea = new(0, 0, vp.Width, 0);
        // The full title is fitted to a band 7.5% of the height down, at least 40 pixels, and 13%
        // of the height tall, at least 70.
        float y = Title(vp, Math.Max(40, vp.Height * topLine), Math.Max(70, vp.Height * topHeight), 1f, FullTitle) + 6;
        foreach (string line in About)
        {
            Shadowed(panelArea, y, line, Ink, 0.82f);
            y += 21;
        }
        Shadowed(panelArea, y + 10, "Choose your mission", Ink, 1f);

        // The 420-wide list, a 20-pixel gap and the description panel, at most 480 wide, are
        // centred together. At 1280 wide the panel is 480 and the list starts at x 180. At 800
        // wide the panel shrinks to 312 and the list starts at 24.
        int rowWidth = Math.Min(480, vp.Width - 420 - 20 - 48), rowX = (vp.Width - 420 - 20 - rowWidth) / 2;
        int top = (int)y + 42;
        Rectangle[] rows = new Rectangle[missions.Count];
        for (int i = 0; i < missions.Count; i++)
        {
            MissionDefinition definition = missions[i];
            // Rows are 56 pixels tall on a 62-pixel pitch, starting 42 pixels below the last line
            // of text above.
            Rectangle row = new(rowX, top + i * 62, 420, 56);
            rows[i] = row;
            // unlocked and paid are asked by list index, so the caller's indices must follow the
            // missions list.
            bool open = unlocked(i), picked = i == selected;
            batch.Draw(pixel, row, picked ? new Color(60, 52, 30, 210) : Panel);
            if (picked)
            {
                batch.Draw(pixel, new Rectangle(row.X, row.Y, 4, row.Height), Accent);
            }
            Color ink = open ? Ink : new Color(150, 150, 160);
            Diamond(new Vector2(row.X + 34, row.Center.Y), 30, open ? Accent : new Color(80, 80, 90));
            string number = definition.Number.ToString();
            Vector2 size = font.MeasureString(number);
            batch.DrawString(font, number, new Vector2(row.X + 34 - size.X / 2, row.Center.Y - size.Y / 2),
                new Color(30, 24, 12));
            batch.DrawString(font, definition.Title, new Vector2(row.X + 66, row.Y + 5), ink);
            // The second line is tested in order. A mission that needs the full game says so even
            // when unlocked, then locked, then best score, then not flown.
            if (paid(i))
            {
                batch.DrawString(font, "Full game only", new Vector2(row.X + 66, row.Y + 31), Accent * 0.85f,
                    0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
            }
            else if (!open)
            {
                batch.DrawString(font, "Locked - " + Missions.LockHint(definition), new Vector2(row.X + 66, row.Y + 31),
                    Dim, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
            }
            else if (bests.TryGetValue(definition.Id, out MissionBest? best))
            {
                Stars(new Vector2(row.X + 76, row.Y + 41), best.Stars, 14);
                batch.DrawString(font, $"{best.Score} pts   {Clock(best.Seconds)}", new Vector2(row.X + 136, row.Y + 31),
                    Dim, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
            }
            else
            {
                batch.DrawString(font, "Not flown yet", new Vector2(row.X + 66, row.Y + 31), Dim, 0, Vector2.Zero, 0.75f,
                    SpriteEffects.None, 0);
            }
        }
        SelectRows = rows;
        // Completed means the mission has a best record. It counts every mission in the list,
        // trial ones included.
        int completed = missions.Count(m => bests.ContainsKey(m.Id));
        float listBottom = top + missions.Count * 62 + 4;
        batch.DrawString(font, $"Missions completed: {completed} of {missions.Count}", new Vector2(rowX + 12, listBottom),
            Dim, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
        // The trial note gets a two-step dark shadow and is drawn 24 pixels under the completion
        // count.
        if (trialNote is not null)
        {
            // A line under it says this copy is the free demo, over a soft shadow.
            foreach ((int dx, int dy) in new[] { (2, 2), (1, 1) })
            {
                batch.DrawString(font, trialNote, new Vector2(rowX + 12 + dx, listBottom + 24 + dy),
                    new Color(0, 0, 0, 200), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            }
            batch.DrawString(font, trialNote, new Vector2(rowX + 12, listBottom + 24), Accent, 0,
                Vector2.Zero, 0.8f, SpriteEffects.None, 0);
        }
        if (trialNote is not null)
        {
            float wordsWidth = font.MeasureString(trialNote).X * 0.8f;
            if (canBuy)
            {
                // Hints centres on the rectangle's centre, so this zero-height, 140-wide rectangle
                // puts the buy link centred 86 pixels past the end of the note.
                Rectangle link = new(rowX + 12 + (int)wordsWidth + 16, 0, 140, 0);
                Hints(link, listBottom + 24, 0.8f, Ink, ("Buy the full game", HudAction.Buy));
            }
        }

        // With no valid selection, the description panel is not drawn.
        if (selected >= 0 && selected < missions.Count)
        {
            MissionDefinition definition = missions[selected];
            bool open = unlocked(selected);
            int panelX = rowX + 420 + 20;
            // Only the first paragraph of the briefing, up to the first blank line, goes in the
            // description panel.
            List<string> briefing = Wrap(definition.Briefing.Split("\n\n")[0], rowWidth - 40, 0.82f);
            List<string> setting = Wrap(Setting(definition.Region), rowWidth - 40, 0.8f);
            // Height is 202 + briefing lines × 22 + setting lines × 20, so the panel grows with
            // the text it holds.
            int panelHeight = 202 + briefing.Count * 22 + setting.Count * 20;
            Rectangle panel = new(panelX, top, rowWidth, panelHeight);
            Box(panel);
            batch.Draw(pixel, new Rectangle(panel.X, panel.Y, panel.Width, 3), Accent * 0.8f);
            float textY = panel.Y + 14;
            batch.DrawString(font, $"MISSION {definition.Number}", new Vector2(panel.X + 20, textY), Accent, 0,
                Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            textY += 24;
            Vector2 titleSize = headingFont.MeasureString(definition.Title);
            // Long titles shrink to fit the panel's inner width but are never drawn larger than
            // the font.
            float titleScale = MathF.Min(1f, (rowWidth - 40) / titleSize.X);
            batch.DrawString(headingFont, definition.Title, new Vector2(panel.X + 18, textY), Ink, 0,
                Vector2.Zero, titleScale, SpriteEffects.None, 0);
            textY += titleSize.Y * titleScale + 4;
            foreach (string location in setting)
            {
                batch.DrawString(font, location, new Vector2(panel.X + 20, textY), Accent * 0.85f, 0,
                    Vector2.Zero, 0.8f, SpriteEffects.None, 0);
                textY += 20;
            }
            textY += 8;
            foreach (string line in briefing)
            {
                batch.DrawString(font, line, new Vector2(panel.X + 20, textY), Ink, 0, Vector2.Zero, 0.82f,
                    SpriteEffects.None, 0);
                textY += 22;
            }
            textY += 10;
            // A mission whose cargo is LifeForce has no cargo and says so. Others name their
            // cargo, with the par time shown in both cases.
            batch.DrawString(font, (definition.Cargo == "LifeForce" ? "No cargo: guard your LifeForce" : "Cargo: " + definition.Cargo) + "     Par: " + Clock(definition.ParSeconds),
                new Vector2(panel.X + 20, textY), Dim, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            textY += 24;
            if (bests.TryGetValue(definition.Id, out MissionBest? best))
            {
                Stars(new Vector2(panel.X + 28, textY + 9), best.Stars, 14);
                batch.DrawString(font, $"Best: {best.Score} points in {Clock(best.Seconds)}", new Vector2(panel.X + 88, textY),
                    Dim, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            }
            else
            {
                batch.DrawString(font, "Best: -", new Vector2(panel.X + 20, textY), Dim, 0, Vector2.Zero, 0.8f,
                    SpriteEffects.None, 0);
            }
            // The bottom line is chosen in order: buy button, then "coming soon" for full-game
            // missions that cannot be bought, then fly, then locked.
            if (paid(selected) && canBuy)
            {
                Hints(panel, panel.Bottom - 32, 0.9f, Accent,
                    ("Buy the full game to fly this mission", HudAction.Buy));
            }
            else if (paid(selected))
            {
                Centered(panel, panel.Bottom - 32, "In the full game, coming soon", Dim, 0.9f);
            }
            else if (open)
            {
                Hints(panel, panel.Bottom - 32, 0.9f, Accent,
                    (K("Press Enter to fly this mission", "Press A to fly this mission"), HudAction.Fly));
            }
            else
            {
                Centered(panel, panel.Bottom - 32, "Locked", Dim, 0.9f);
            }
        }

        // The choose and select hints are labels only. Title, fullscreen and mute can be clicked.
        Hints(new Rectangle(0, 0, vp.Width, 0), vp.Height - 36, 0.8f, Ink,
            (K("W / S or arrows: choose", "D-pad: choose"), null), (K("Enter or click: select", "A: select"), null),
            (K("Esc: title", "B: title"), HudAction.Title), ("F11 fullscreen", HudAction.Fullscreen),
            ("M mute", HudAction.Mute));
        // The buy offer and the key prompt each clear Buttons. The key prompt is drawn last, so
        // when both are set it is the one that answers clicks.
        if (buy is not null)
        {
            BuyPanel(vp, buy, canBuy);
        }
        if (KeyPrompt is not null)
        {
            KeyMenu(vp, KeyPrompt);
        }
        // The flash comes last, so it stays readable over any open panel.
        if (flash is not null && flashUntil - Environment.TickCount64 > 0)
        {
            Centered(new Rectangle(0, 0, vp.Width, 0), vp.Height - 70, flash,
                flashColor * Math.Min(1f, (flashUntil - Environment.TickCount64) / 400f), 0.9f);
        }
        batch.End();
    }

    /// <summary>The offer of the full game: its heading and lines, with buttons to buy, to enter a key
    /// or just go back.</summary>
    void BuyPanel(Viewport vp, BuyPrompt buy, bool canBuy)
    {
        // The buy panel takes over clicks from the list behind it.
        Buttons.Clear();
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), new Color(4, 6, 16, 150));
        // Each line is cut to the panel's width, with a blank line between one and the next.
        List<string> lines = [.. buy.Lines.SelectMany(l => Wrap(l, 500f, 0.9f).Append("")).SkipLast(1)];
        // Height is 120 + entries × 24 + 50. Blank entries advance only 10 pixels when drawn
        // below, so each leaves 14 pixels spare at the bottom.
        int height = 120 + lines.Count * 24 + 50;
        Rectangle panel = new((vp.Width - 560) / 2, (vp.Height - height) / 2, 560, height);
        batch.Draw(pixel, panel, new Color(14, 16, 34, 250));
        batch.Draw(pixel, new Rectangle(panel.X, panel.Y, panel.Width, 3), Accent * 0.8f);
        // The heading is scaled to fit 512 pixels and never enlarged.
        Centered(panel, panel.Y + 22, buy.Heading, Accent,
            MathF.Min(1f, 512f / headingFont.MeasureString(buy.Heading).X), face: headingFont);
        float y = panel.Y + 92;
        foreach (string line in lines)
        {
            Centered(panel, y, line, Ink, 0.9f);
            y += line.Length == 0 ? 10 : 24;
        }
        // A prompt that takes a key offers to enter one; without a way to buy, only going back is left.
        if (buy.TakesKey)
        {
            Hints(panel, panel.Bottom - 40, 0.9f, Ink,
                (K("Enter: buy a key", "A: buy a key"), HudAction.Buy),
                (K("K: enter your key", "X: enter your key"), HudAction.EnterKey),
                (K("Esc: back", "B: back"), HudAction.Back));
        }
        else if (canBuy)
        {
            Hints(panel, panel.Bottom - 40, 0.9f, Ink,
                (K("Enter: buy the full game", "A: buy the full game"), HudAction.Buy),
                (K("Esc: back", "B: back"), HudAction.Back));
        }
        else
        {
            Hints(panel, panel.Bottom - 40, 0.9f, Ink, (K("Esc: back", "B: back"), HudAction.Back));
        }
    }

    /// <summary>
    /// Three diamonds spaced size + 6 apart. The first stars are accent and the rest grey.
    /// </summary>
    void Stars(Vector2 at, int stars, float size)
    {
        for (int i = 0; i < 3; i++)
        {
            Diamond(at + new Vector2(i * (size + 6), 0), size, i < stars ? Accent : new Color(80, 80, 90, 200));
        }
    }

    static int Heading(float yaw)
    {
        // Yaw is negated and turned into whole degrees, then wrapped into 0–359. A yaw of −π/2
        // reads 90 and +π/2 reads 270, because % keeps the sign of a negative number.
        int degrees = (int)MathF.Round(-MathHelper.ToDegrees(yaw)) % 360;
        return degrees < 0 ? degrees + 360 : degrees;
    }

    const string ReadoutDigits = "8888"; // wider than any reading, so the unit column never moves
    /// <summary>
    /// Sample text whose width sets how wide the box must be when stats are on.
    /// </summary>
    const string StatsTemplate = "888 fps  8888 chunks  888k tris";

    /// <summary>
    /// Three rows 26 pixels apart, starting at y 22. Values are right-aligned to one column and
    /// units left-aligned to the next.
    /// </summary>
    void Readouts(float kmh, float altitude, int heading, float fps, int chunks, int triangles)
    {
        (string Label, string Value, string Unit)[] rows =
        [
            ("SPEED", $"{kmh:0}", "km/h"),
            ("ALT", $"{altitude:0}", "m"),
            ("HDG", $"{heading:000}", "°"),
        ];
        // Values end at one tab stop past the widest value, and units start just past it, so every
        // number and every unit stays in the same columns.
        float valueEnd = 28 + font.MeasureString("SPEED").X + 10 + font.MeasureString(ReadoutDigits).X;
        float units = valueEnd + 6;
        // The box starts at x 16, so its width is the farther of the unit column's end and the
        // stats line's end, less 16, plus 14 of padding. Turning stats on can widen the box.
        float width = MathF.Max(units + font.MeasureString("km/h").X, ShowStats ? 28 + font.MeasureString(StatsTemplate).X : 0) - 16 + 14;
        int lines = rows.Length + (ShowStats ? 1 : 0);
        Box(new Rectangle(16, 16, (int)width, 12 + lines * 26));
        for (int i = 0; i < rows.Length; i++)
        {
            (string label, string value, string unit) = rows[i];
            float y = 22 + i * 26;
            batch.DrawString(font, label, new Vector2(28, y), Ink);
            batch.DrawString(font, value, new Vector2(valueEnd - font.MeasureString(value).X, y), Ink);
            // The degree sign is a lot shorter than the letters in the words, so it gets no room.
            batch.DrawString(font, unit, new Vector2(unit == "°" ? valueEnd : units, y), Ink);
        }
        if (ShowStats)
        {
            float y = 22 + rows.Length * 26;
            // Triangles are shown in whole thousands by integer division, so 123456 reads 123k.
            batch.DrawString(font, $"{fps:0} fps  {chunks} chunks  {triangles / 1000}k tris", new Vector2(28, y), Dim);
        }
    }

    /// <summary>
    /// A 400-wide strip shows ±88 degrees around the heading, at 400/180 ≈ 2.2 pixels per degree.
    /// It has a tick every 15 degrees and a taller, labelled tick every 45.
    /// </summary>
    void Compass(Viewport vp, float heading)
    {
        int center = vp.Width / 2;
        int y = 16;
        Box(new Rectangle(center - 200, y, 400, 44));
        for (int degree = 0; degree < 360; degree += 15)
        {
            // Adding 540 before the modulo keeps the value positive. The offset lands in
            // −180..180: at heading 350, north is (0 − 350 + 540) % 360 − 180 = 10 degrees, about
            // 22 pixels right of centre.
            float offset = ((degree - heading + 540) % 360) - 180;
            if (MathF.Abs(offset) > 88)
            {
                continue;
            }
            int x = center + (int)(offset * 400f / 180f);
            bool cardinal = degree % 45 == 0;
            batch.Draw(pixel, new Rectangle(x, y + 4, 2, cardinal ? 10 : 6), Ink * 0.8f);
            if (cardinal)
            {
                string label = Points[degree / 45];
                Vector2 size = font.MeasureString(label);
                // North is picked out in the accent colour.
                batch.DrawString(font, label, new Vector2(x - size.X / 2, y + 14), degree == 0 ? Accent : Ink);
            }
        }
        // The centre line marks the current heading.
        batch.Draw(pixel, new Rectangle(center - 1, y, 3, 44), Accent * 0.9f);
    }

    static bool Project(Viewport vp, Vector3 world, Matrix viewProjection, out Vector2 at, out bool onScreen)
    {
        // The point is carried into clip space. A w above 0.1 counts as in front of the camera.
        Vector4 clip = Vector4.Transform(new Vector4(world, 1), viewProjection);
        // Behind the camera, dividing by the size of w keeps the point on its own side: push it far out.
        bool forward = clip.W > 0.1f;
        // The divisor uses |w|, at least 0.1, so it never divides by zero or flips sign. A point
        // behind is then multiplied by 10 to land well off screen on its own side.
        float w = MathF.Max(MathF.Abs(clip.W), 0.1f);
        Vector2 ndc = new(clip.X / w, clip.Y / w);
        if (!forward)
        {
            ndc = ndc * 10;
        }
        // Screen y is flipped because clip space runs up while screen pixels run down.
        at = new Vector2((ndc.X * 0.5f + 0.5f) * vp.Width, (0.5f - ndc.Y * 0.5f) * vp.Height);
        // onScreen also needs a 30-pixel margin from every edge, so markers near the border switch
        // to edge arrows. The return value is only whether the point is in front.
        onScreen = forward && at.X > 30 && at.X < vp.Width - 30 && at.Y > 30 && at.Y < vp.Height - 30;
        return forward;
    }

    /// <summary>Points to something that is off screen, by riding along the screen edge.</summary>
    void EdgeArrow(Viewport vp, Vector2 toward, Color color, float size)
    {
        // Measured from the screen centre. A target at the very centre has no direction, so the
        // arrow defaults to pointing down.
        Vector2 center = new(vp.Width / 2f, vp.Height / 2f);
        Vector2 direction = toward - center;
        if (direction.LengthSquared() < 1)
        {
            direction = new Vector2(0, 1);
        }
        direction.Normalize();
        float inset = 46;
        float halfW = vp.Width / 2f - inset, halfH = vp.Height / 2f - inset;
        // This scale reaches the rectangle inset 46 pixels from each edge along the direction. On
        // 1280×720 with direction (0.6, 0.8), min(594 / 0.6, 314 / 0.8) = 392.5 puts the arrow on
        // the bottom band.
        float scale = MathF.Min(direction.X != 0 ? halfW / MathF.Abs(direction.X) : float.MaxValue,
            direction.Y != 0 ? halfH / MathF.Abs(direction.Y) : float.MaxValue);
        Vector2 at = center + direction * scale;
        Chevron(at, MathF.Atan2(direction.Y, direction.X), size, color);
    }

    /// <summary>
    /// Two strokes run from the tip back, 0.75 radians either side of the reverse direction, each
    /// 1.4 × size long, making a V that points along the angle.
    /// </summary>
    void Chevron(Vector2 tip, float angle, float size, Color color)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            float a = angle + MathF.PI + side * 0.75f;
            Vector2 tail = tip + new Vector2(MathF.Cos(a), MathF.Sin(a)) * size * 1.4f;
            Line(tip, tail, 4, color);
        }
    }

    /// <summary>
    /// The 1x1 pixel is rotated 45 degrees about its centre and scaled by size / 1.414, so the
    /// diamond is about size across from point to point.
    /// </summary>
    void Diamond(Vector2 center, float size, Color color)
        => batch.Draw(pixel, center, null, color, MathF.PI / 4, new Vector2(0.5f), size / 1.414f, SpriteEffects.None, 0);

    /// <summary>
    /// The pixel is stretched to the segment's length and the thickness, then rotated to its angle.
    /// The origin at half height keeps the stroke centred on the line.
    /// </summary>
    void Line(Vector2 a, Vector2 b, float thickness, Color color)
    {
        Vector2 delta = b - a;
        batch.Draw(pixel, a, null, color, MathF.Atan2(delta.Y, delta.X), new Vector2(0, 0.5f),
            new Vector2(delta.Length(), thickness), SpriteEffects.None, 0);
    }

    /// <summary>
    /// A dark track, then the fill from the left. Fill is clamped to 0..1, so overshoot or negative
    /// values cannot spill outside the bar.
    /// </summary>
    void Bar(Rectangle r, float fill, Color color)
    {
        batch.Draw(pixel, r, new Color(0, 0, 0, 120));
        batch.Draw(pixel, new Rectangle(r.X, r.Y, (int)(r.Width * Math.Clamp(fill, 0, 1)), r.Height), color);
    }

    /// <summary>A thin band of colour down each edge: damage is felt at a glance, at the corner of the eye.</summary>
    void Vignette(Viewport vp, Color color)
    {
        // Top and bottom bands span the full width, and the side bands fit between them. No corner
        // is painted twice, so the translucent colour stays even.
        batch.Draw(pixel, new Rectangle(0, 0, vp.Width, 26), color);
        batch.Draw(pixel, new Rectangle(0, vp.Height - 26, vp.Width, 26), color);
        batch.Draw(pixel, new Rectangle(0, 26, 26, vp.Height - 52), color);
        batch.Draw(pixel, new Rectangle(vp.Width - 26, 26, 26, vp.Height - 52), color);
    }

    /// <summary>
    /// Centres a panel box of the given size on screen, draws its backing and returns its rectangle
    /// for laying out the contents.
    /// </summary>
    Rectangle CenterBox(Viewport vp, int w, int h)
    {
        Rectangle r = new((vp.Width - w) / 2, (vp.Height - h) / 2, w, h);
        Box(r);
        return r;
    }

    /// <summary>
    /// Only the rectangle's horizontal centre is used. y is the top of the text, and the
    /// rectangle's height plays no part.
    /// </summary>
    void Centered(Rectangle r, float y, string text, Color color, float scale, SpriteFont? face = null)
    {
        face ??= font;
        Vector2 size = face.MeasureString(text) * scale;
        batch.DrawString(face, text, new Vector2(r.Center.X - size.X / 2, y), color, 0, Vector2.Zero, scale,
            SpriteEffects.None, 0);
    }

    /// <summary>
    /// Each '\n' starts a new paragraph, and each paragraph gives at least one line, so a blank
    /// line in the text gives an empty line. Runs of spaces are collapsed, and a word too wide for
    /// the width sits alone on its line.
    /// </summary>
    List<string> Wrap(string text, float width, float scale)
    {
        List<string> lines = [];
        foreach (string paragraph in text.Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string join = line.Length == 0 ? word : line + " " + word;
                if (font.MeasureString(join).X * scale > width && line.Length > 0)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = join;
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Metres under 1000 are rounded to whole metres, and from 1000 up they show in km with one
    /// decimal. 999.6 therefore prints as "1000 m", and 1250 as "1.3 km".
    /// </summary>
    static string Distance(float metres) => metres >= 1000 ? $"{metres / 1000:0.0} km" : $"{metres:0} m";

    /// <summary>
    /// Seconds are truncated, not rounded: 125.7 reads "2:05".
    /// </summary>
    static string Clock(float seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";

    /// <summary>
    /// Every panel background is the same translucent Panel colour.
    /// </summary>
    void Box(Rectangle r) => batch.Draw(pixel, r, Panel);

    /// <summary>A column solid at the top and transparent at the bottom, for gradients, which XNA can only
    /// draw by stretching.</summary>
    static Texture2D MakeRamp(GraphicsDevice device)
    {
        Texture2D t = new(device, 1, 128);
        // Row i has alpha 1 − (i + 0.5) / 128, from about 0.996 at the top down to 0.004, as
        // premultiplied white.
        t.SetData(Enumerable.Range(0, 128).Select(i => Color.White * (1f - (i + 0.5f) / 128f)).ToArray());
        return t;
    }

    /// <summary>A soft-edged white disc, 64 pixels across, for drawing circles with.</summary>
    static Texture2D MakeDisc(GraphicsDevice device)
    {
        // Each pixel's alpha is how far it lies inside a radius of 32, clamped to 0..1. The edge
        // softens over one pixel. Disc draws it from its centre (32, 32), scaled by radius / 32.
        const int size = 64;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = MathF.Sqrt((x + 0.5f - size / 2) * (x + 0.5f - size / 2) +
                    (y + 0.5f - size / 2) * (y + 0.5f - size / 2));
                pixels[y * size + x] = Color.White * Math.Clamp(size / 2f - distance, 0f, 1f);
            }
        }
        Texture2D t = new(device, size, size);
        t.SetData(pixels);
        return t;
    }

    static Texture2D MakePixel(GraphicsDevice device)
    {
        // The white pixel every rectangle, line and diamond in this class is stretched from.
        Texture2D t = new(device, 1, 1);
        t.SetData([Color.White]);
        return t;
    }

    /// <summary>
    /// Frees only what the constructor built. The device and fonts came from the caller and are
    /// left alone.
    /// </summary>
    public void Dispose()
    {
        batch.Dispose();
        pixel.Dispose();
        disc.Dispose();
        ramp.Dispose();
    }
}
