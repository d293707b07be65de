/*
 * Turns game events into controller vibration. Each event method queues a pulse with low and high
 * motor levels, an attack time and a length in seconds. Update, called with elapsed time, ages the
 * pulses, drops expired ones and sends the strongest level per motor. Send passes on only changed
 * levels, trying SDL's rumble first and then GamePad.SetVibration on Pads.Slot.
 */
using Microsoft.Xna.Framework.Input;
using System.Runtime.InteropServices;

namespace SkyCarpet;

/// Rumble the controller the game listens to, self-clocked
/// Hit/Bump/Gust assemble pulses; Update decays them
/// No-op without a pad
internal sealed class Rumble
{
    /// <summary>
    /// Age starts at zero, and an Attack of zero means the pulse starts at full strength.
    /// </summary>
    private readonly record struct Pulse(float Low, float High, float Attack, float Length, float Age);

    private readonly List<Pulse> pulses = [];
    private float sentLow, sentHigh;

    public void Hit()
    {
        Add(0.55f, 0.35f, 0, 0.2f);
    }

    public void Bump()
    {
        Add(0.3f, 0.15f, 0, 0.14f);
    }

    public void Gust()
    {
        Add(0, 0.22f, 0, 0.07f);
    }

    public void Landed()
    {
        Add(0.15f, 0.3f, 0, 0.12f);
    }

    public void Thunder(float volume)
    {
        // Length uses the unclamped volume: volume 2 gives 1.4 s while the low level stays at
        // 0.45.
        Add(0.45f * Math.Clamp(volume, 0f, 1f), 0, 0.05f, 0.4f + 0.5f * volume);
    }

    public void Swell()
    {
        Add(0.3f, 0.1f, 0.25f, 0.9f);
    }

    private void Add(float low, float high, float attack, float length)
    {
        // A pulse with both levels at zero is never queued, such as Thunder at volume 0.
        if (low > 0 || high > 0)
            pulses.Add(new Pulse { Low = low, High = high, Attack = attack, Length = length });
    }

    /// quiet: drop all pulses and silence the pad
    public void Update(float dt, bool quiet)
    {
        float low = 0, high = 0;
        if (quiet)
            pulses.Clear();
        // Walking backwards lets RemoveAt drop a pulse without shifting ones not yet visited.
        for (int i = pulses.Count - 1; i >= 0; i--)
        {
            var p = pulses[i] with { Age = pulses[i].Age + dt };
            if (p.Age >= p.Length) { pulses.RemoveAt(i); continue; }
            pulses[i] = p;
            // Rises linearly over Attack, then falls to zero at Length. For Swell at age 0.575: 1
            // - 0.325/0.65 = 0.5, so low is 0.15. With Attack zero, the first branch never runs,
            // so there is no division by zero.
            float envelope = p.Age < p.Attack ? p.Age / p.Attack : 1 - (p.Age - p.Attack) / (p.Length - p.Attack);
            // Overlapping pulses are not summed; the strongest one wins on each motor.
            low = Math.Max(low, p.Low * envelope);
            high = Math.Max(high, p.High * envelope);
        }
        Send(low, high);
    }

    public void Stop()
    {
        pulses.Clear();
        Send(0, 0);
    }

    private void Send(float low, float high)
    {
        // send only when the levels, rounded to 0.01, change
        low = MathF.Round(low, 2); high = MathF.Round(high, 2);
        // Both levels start at zero, so silence is not sent until something has rumbled.
        if (low == sentLow && high == sentHigh)
            return;
        sentLow = low; sentHigh = high;
        // A false result means SDL had no controller or failed, so the pad slot is used instead.
        if (!Sdl.Rumble(low, high))
            GamePad.SetVibration(Pads.Slot, low, high);
    }

    /// Drive SDL's own rumble (levels applied within the hold);
    /// falls back to SetVibration when SDL or a controller is missing
    private static class Sdl
    {
        private const string Lib = "SDL2";
        private const uint HoldMs = 2000;
        private static nint controller;
        private static bool unavailable;

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_NumJoysticks();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_IsGameController(int joystickIndex);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint SDL_GameControllerOpen(int joystickIndex);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_GameControllerGetAttached(nint gameController);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_GameControllerRumble(nint gameController, ushort lowFrequency, ushort highFrequency, uint durationMs);

        public static bool Rumble(float low, float high)
        {
            if (unavailable)
                return false;
            try
            {
                if (controller == nint.Zero || SDL_GameControllerGetAttached(controller) == 0)
                    controller = FirstController();
                // Levels are scaled to SDL's 0 to 65535 range; all-zero levels pass a duration of
                // 0.
                return controller != nint.Zero
                       && SDL_GameControllerRumble(controller, (ushort)(low * 65535), (ushort)(high * 65535),
                           low > 0 || high > 0 ? HoldMs : 0) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // A missing library or entry point is latched, so later calls skip SDL entirely.
                unavailable = true;
                return false;
            }
        }

        private static nint FirstController()
        {
            // Opens the first joystick that SDL reports as a game controller, or returns a zero
            // handle when there is none.
            int n = SDL_NumJoysticks();
            for (int i = 0; i < n; i++)
                if (SDL_IsGameController(i) != 0)
                    return SDL_GameControllerOpen(i);
            return nint.Zero;
        }
    }
}
