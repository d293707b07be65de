using Microsoft.Xna.Framework.Audio;
using SkyCarpet.Game;

namespace SkyCarpet.Audio;

/// <summary>
/// All sound is synthesized into PCM at startup, so the game ships no audio files. Effects,
/// wildlife, thunder and the music beds are non-streaming SoundEffects. The wind is one
/// streaming DynamicSoundEffectInstance.
/// </summary>
internal sealed class GameSounds : IDisposable
{
    /// <summary>~33 ms of audio per wind buffer.</summary>
    private const int BufferFrames = 1470;
    /// <summary>How many wind buffers are kept queued ahead of playback.</summary>
    private const int QueuedBuffers = 3;
    /// <summary>Above this many metres off the ground the wind carries no wildlife.</summary>
    private const float WildlifeCeiling = 45f;

    /// <summary>The streaming wind voice; null when there is no audio hardware and the game is silent.</summary>
    private readonly DynamicSoundEffectInstance? wind;
    private readonly WindSynth windSynth = new();
    private readonly float[] mix = new float[BufferFrames * 2];
    private readonly byte[] pcm = new byte[BufferFrames * 4];
    private readonly SoundEffect?[] chirps = [];
    /// <summary>The dove's coo, heard over towns.</summary>
    private readonly SoundEffect? coo;
    /// <summary>The volumes of the title and flight music beds, and the flight bed's share while paused.</summary>
    private const float TitleMusicVolume = 0.04f, FlightMusicVolume = 0.035f, PausedMusicShare = 0.4f;
    /// <summary>Fade-in and fade-out times of the music beds, in seconds.</summary>
    private const float MusicFadeIn = 3f, MusicFadeOut = 1.6f;
    private readonly MusicTrack? titleMusic, flightMusic;
    private bool muted;
    /// <summary>Thunder's share of the caller's volume, in play and on the menu.</summary>
    private const float ThunderLevel = 0.5f, MenuThunderLevel = 0.15f;
    private readonly SoundEffect?[] thunder = [];
    private readonly Dictionary<GameEvent, (SoundEffect Effect, float Volume)> events = new();
    private readonly Random rng = new();
    private float wildlifeTimer = 2f;
    /// <summary>The master volume, 0..1.</summary>
    private float volume = 0.8f;

    /// <summary>Builds every sound. Without audio hardware the wind stays null and the instance is silent.</summary>
    public GameSounds()
    {
        try
        {
            wind = new DynamicSoundEffectInstance(SoundSynth.SampleRate, AudioChannels.Stereo);
            coo = SoundSynth.ToEffect(SoundSynth.Coo(), stereo: false);
            chirps = [.. Enumerable.Range(1, 5).Select(s => SoundSynth.ToEffect(SoundSynth.Chirp(s), stereo: false))];
            thunder = [.. Enumerable.Range(1, 3).Select(s => SoundSynth.ToEffect(SoundSynth.Thunder(s), stereo: false))];
            Add(GameEvent.Bump, SoundSynth.Bump(), 0.45f);
            Add(GameEvent.Pickup, SoundSynth.Arpeggio([523.25, 659.25, 783.99, 1046.50], 0.08, 0.9, 6, 0), 0.3f);
            Add(GameEvent.Deliver, SoundSynth.Arpeggio([392.00, 523.25, 659.25, 783.99, 1046.50], 0.12, 1.7, 3.5, 0), 0.35f);
            Add(GameEvent.Gem, SoundSynth.Arpeggio([1567.98, 2093.00], 0.05, 0.3, 14, 0), 0.15f);
            Add(GameEvent.Lamp, SoundSynth.Shimmer(), 0.25f);
            Add(GameEvent.ArtifactHit, SoundSynth.Clank(), 0.35f);
            Add(GameEvent.Gust, SoundSynth.Whoosh(), 0.2f);
            Add(GameEvent.EnemyDown, SoundSynth.Swoop(), 0.25f);
            // The thief is coming: a low, falling two-note figure.
            Add(GameEvent.ThiefIncoming, SoundSynth.Arpeggio([220.00, 185.00], 0.18, 0.7, 5, 0.4), 0.25f);
            Add(GameEvent.MissionFailed, SoundSynth.Arpeggio([392.00, 349.23, 311.13, 261.63], 0.25, 1.7, 2.5, 0), 0.3f);
            Add(GameEvent.NymphAppears, SoundSynth.Arpeggio([220.00, 207.65, 155.56, 146.83], 0.22, 2.6, 1.4, 0.35), 0.28f);
            Add(GameEvent.BargainAccepted, SoundSynth.Whoosh(), 0.3f);
            Add(GameEvent.BargainRefused, SoundSynth.Arpeggio([155.56, 146.83], 0.20, 1.3, 2.5, 0.4), 0.28f);
            Add(GameEvent.PortalOpened, SoundSynth.Arpeggio([261.63, 392.00, 523.25, 783.99, 1046.50], 0.09, 1.8, 2.2, 0), 0.25f);
            Add(GameEvent.WaveIncoming, SoundSynth.Arpeggio([196.00, 233.08, 196.00], 0.25, 1.4, 2, 0.5), 0.3f);
            Add(GameEvent.WaveCleared, SoundSynth.Arpeggio([523.25, 659.25, 783.99], 0.10, 1.0, 3, 0), 0.25f);
            Add(GameEvent.AssetHit, SoundSynth.Arpeggio([2093.00, 2637.00, 3136.00], 0.03, 0.4, 9, 0.2), 0.10f);
            Add(GameEvent.DefenseWon, SoundSynth.Arpeggio([392.00, 523.25, 659.25, 783.99, 1046.50], 0.12, 1.7, 3.5, 0), 0.3f);
            Add(GameEvent.BruteStaggered, SoundSynth.Clank(), 0.3f);
            // The false portal: a falling figure.
            Add(GameEvent.FalsePortal, SoundSynth.Arpeggio([523.25, 392.00, 311.13, 233.08], 0.09, 1.2, 3, 0.3), 0.3f);
            Add(GameEvent.ThiefHit, SoundSynth.Arpeggio([783.99, 1174.66], 0.07, 0.6, 6, 0), 0.28f);
            Add(GameEvent.ThiefCaught, SoundSynth.Arpeggio([392.00, 523.25, 659.25, 783.99, 1046.50], 0.12, 1.7, 3.5, 0), 0.32f);
            Add(GameEvent.ShieldBroken, SoundSynth.Arpeggio([659.25, 523.25, 783.99, 1046.50, 1318.51], 0.08, 1.6, 3, 0), 0.30f);
            // The sorceress's fight: her hits, her hexes cast and broken, and her release.
            Add(GameEvent.SorceressHit, SoundSynth.Arpeggio([783.99, 1174.66], 0.07, 0.6, 6, 0), 0.28f);
            Add(GameEvent.HexCast, SoundSynth.Arpeggio([155.56, 138.59], 0.12, 0.7, 4, 0.35), 0.18f);
            Add(GameEvent.HexBroken, SoundSynth.Arpeggio([1318.51, 1760.00], 0.04, 0.35, 10, 0.2), 0.14f);
            Add(GameEvent.SorceressFreed, SoundSynth.Arpeggio([261.63, 329.63, 392.00, 523.25, 659.25, 783.99, 1046.50], 0.14, 2.6, 2.2, 0), 0.32f);
            Add(GameEvent.PortalEntered, SoundSynth.Arpeggio([1046.50, 1318.51, 1567.98, 2093.00], 0.06, 1.4, 3.5, 0), 0.25f);
            // An event added twice keeps only its last sound.
            void Add(GameEvent e, float[] samples, float vol) => events[e] = (SoundSynth.ToEffect(samples, stereo: false), vol);
        }
        catch (Exception ex) when (ex is NoAudioHardwareException or InstancePlayLimitException or InvalidOperationException)
        {
            wind?.Dispose();
            wind = null;
            coo?.Dispose();
            foreach (var c in chirps.Concat(thunder)) c?.Dispose();
            foreach (var (sfx, _) in events.Values) sfx.Dispose();
            events.Clear();
            return;
        }
        titleMusic = new MusicTrack(MusicSynth.Title, TitleMusicVolume);
        flightMusic = new MusicTrack(MusicSynth.Flight, FlightMusicVolume);
        // Pushes the default volume of 0.8 to the master volume.
        Apply();
    }

    /// <summary>The player's mute: silences everything through the master volume.</summary>
    public bool Muted
    {
        get => muted;
        set { muted = value; Apply(); }
    }

    /// <summary>The player's master volume, 0..1 in steps of a tenth; setting it lifts the mute.</summary>
    public float Volume
    {
        get => volume;
        // Rounded to the nearest tenth, so 0.73 becomes 0.7 and 1.4 is clamped to 1.0.
        set { volume = MathF.Round(Math.Clamp(value, 0f, 1f) * 10f) / 10f; muted = false; Apply(); }
    }
    /// <summary>Pushes the mute and the volume to the master volume.</summary>
    private void Apply()
    {
        // MasterVolume is static and scales every SoundEffect, the music instances included, so it
        // is touched only when audio hardware was found.
        if (wind != null) SoundEffect.MasterVolume = muted ? 0f : volume;
    }

    /// <summary>The rain intensity the wind synth mixes in.</summary>
    public float Rain { set => windSynth.Rain = value; }

    /// <summary>Plays one of the thunder claps at the caller's volume, softer on the menu,
    /// with a small random pitch and pan.</summary>
    public void Thunder(float volume, bool menu)
    {
        if (wind != null && thunder.Length != 0)
            thunder[rng.Next(thunder.Length)]!.Play(
                Math.Clamp(volume * (menu ? MenuThunderLevel : ThunderLevel), 0f, 1f),
                rng.NextSingle() * 0.1f - 0.05f,
                rng.NextSingle() * 0.8f - 0.4f);
    }

    /// <summary>Plays the named event's sound at its design volume, gems with a small random pitch; a no-op without audio hardware or for an event with no sound of its own.</summary>
    public void Play(GameEvent e)
    {
        if (wind != null && events.TryGetValue(e, out var sfx))
            sfx.Effect.Play(sfx.Volume, e == GameEvent.Gem ? rng.NextSingle() * 0.2f : 0f, 0f);
    }

    /// <summary>The two music beds: the title bed on the title screen, the flight bed in flight, softer while paused.</summary>
    public void Music(MusicMode mode, bool paused, float dt)
    {
        if (wind == null) return;
        titleMusic?.Update(mode == MusicMode.Title ? 1 : 0, dt);
        // In flight the bed plays at full level, or at 0.4 while paused. In any other mode its
        // target is 0, so it fades out.
        flightMusic?.Update(mode == MusicMode.Flight ? paused ? PausedMusicShare : 1f : 0, dt);
    }

    /// <summary>Drives the procedural wind from the player's attitude and keeps the buffer queue full.</summary>
    public void Update(FlightEngine engine, float dt, bool paused)
    {
        if (wind == null) return;
        if (paused)
        {
            // Pausing keeps the queued buffers. Returning before the refill stops more from being
            // submitted, and the wildlife timer is frozen too.
            if (wind.State == SoundState.Playing) wind.Pause();
            return;
        }
        var player = engine.Player;
        windSynth.Speed = player.Speed / FlightEngine.MaxSpeed;
        // Vertical speeds of ±11 or beyond map to ±1.
        windSynth.Climb = Math.Clamp(player.VerticalSpeed / 11f, -1f, 1f);
        while (wind.PendingBufferCount < QueuedBuffers) SubmitWind();
        if (wind.State != SoundState.Playing) wind.Play();
        Wildlife(engine, dt);
    }

    private void SubmitWind()
    {
        windSynth.Fill(mix, BufferFrames);
        for (var i = 0; i < mix.Length; i++)
        {
            // Fill must keep every sample within -1..1; this cast does not saturate, so a louder
            // sample comes out as a wrong value rather than a clipped one.
            var s = (short)(mix[i] * 32767f);
            // Low byte first: the buffer is 16-bit little-endian PCM, two bytes per sample and
            // four per stereo frame, which is why pcm is BufferFrames * 4 long.
            pcm[i * 2] = (byte)s;
            pcm[i * 2 + 1] = (byte)(s >> 8);
        }
        wind!.SubmitBuffer(pcm);
    }

    private void Wildlife(FlightEngine engine, float dt)
    {
        // low is 1 on the ground and 0 at 45 m or higher; at 9 m it is 0.8, and the timer then
        // runs at 80% speed.
        var low = 1f - Math.Clamp(engine.AltitudeAboveGround / WildlifeCeiling, 0f, 1f);
        if (low <= 0f) return;
        wildlifeTimer -= dt * low;
        if (wildlifeTimer > 0f) return;
        var p = engine.Player.Position;
        if (engine.World.Barren(p.X, p.Z))
        {
            // Over barren ground nothing plays, and the next check comes 3 s later.
            wildlifeTimer = 3f;
            return;
        }
        var town = engine.World.CityMask(p.X, p.Z) > 0.5f;
        var pan = rng.NextSingle() * 1.6f - 0.8f;
        // Standing still on the ground gives 0.55; at MaxSpeed this drops to 0.25.
        var level = low * (0.55f - 0.30f * engine.Player.Speed / FlightEngine.MaxSpeed);
        if (town)
        {
            coo?.Play(level * 0.35f, rng.NextSingle() * 0.2f - 0.1f, pan);
            wildlifeTimer = 3f + rng.NextSingle() * 5f;
            return;
        }
        // chirps holds five sounds whenever wind is set, because the constructor either completes
        // or clears everything.
        chirps[rng.Next(chirps.Length)]!.Play(level * 0.2f, rng.NextSingle() * 0.4f - 0.2f, pan);
        // Chirps repeat every 0.6–2.8 s of scaled time; coos repeat every 3–8 s.
        wildlifeTimer = 0.6f + rng.NextSingle() * 2.2f;
    }

    public void Dispose()
    {
        wind?.Dispose();
        titleMusic?.Dispose();
        flightMusic?.Dispose();
        coo?.Dispose();
        foreach (var c in chirps.Concat(thunder)) c?.Dispose();
        foreach (var (sfx, _) in events.Values) sfx.Dispose();
    }

    /// <summary>One music bed, rendered on a worker thread and looped once it is ready.</summary>
    private sealed class MusicTrack(MusicSynth.Score score, float volume) : IDisposable
    {
        private float gain = volume;
        /// <summary>
        /// Rendering starts on the thread pool as soon as the track is built. Update only polls it,
        /// so a slow render never blocks a frame, and a failed render leaves the bed silent for
        /// good.
        /// </summary>
        private readonly Task<float[]> render = Task.Run(() => MusicSynth.Render(score));
        private SoundEffect? effect;
        private SoundEffectInstance? player;
        private float level;

        /// <summary>Moves the level toward the target: fades in over a few seconds, out over less.</summary>
        public void Update(float target, float dt)
        {
            if (effect == null && render.IsCompletedSuccessfully)
            {
                effect = SoundSynth.ToEffect(render.Result, stereo: true);
                player = effect.CreateInstance();
                player.IsLooped = true;
            }
            if (player == null) return;
            // Full fade-in takes 3 s and full fade-out 1.6 s. Dropping from 1 to the paused share
            // of 0.4 takes 0.6 × 1.6 ≈ 0.96 s.
            level = level < target
                ? MathF.Min(target, level + dt / MusicFadeIn)
                : MathF.Max(target, level - dt / MusicFadeOut);
            // At level 0.5 the bed plays at a quarter of its gain.
            player.Volume = level * level * gain;   // square-law: level is the 0..1 handle
            // Play is called only while the level is above zero, and Stop once it reaches zero. A
            // bed that fades out completely starts again from its beginning.
            if (level > 0f && player.State != SoundState.Playing)
                player.Play();
            else if (level <= 0f && player.State == SoundState.Playing)
                player.Stop();
        }

        public void Dispose()
        {
            player?.Dispose();
            effect?.Dispose();
        }
    }
}
