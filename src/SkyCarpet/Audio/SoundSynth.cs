using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Audio;

namespace SkyCarpet.Audio;

// Sound designed, not sampled. Every effect in the game is synthesised here at
// load time, because the game ships no audio assets and fetches none.
static class SoundSynth
{
    /// <summary>
    /// Every filter coefficient, oscillator step and buffer length in the audio code assumes this
    /// rate; changing it retunes nothing else.
    /// </summary>
    public const int SampleRate = 44100;

    const double Tau = Math.PI * 2;

    // === Voices =============================================================

    // A plain sine oscillator. The phase is accumulated rather than computed
    // from time, so its pitch can glide without jumps.
    public sealed class Osc
    {
        double phase;

        public double Sine(double freq)
        {
            phase += Tau * freq / SampleRate;
            // Wrapping keeps the phase small so Math.Sin stays precise over long sounds. One
            // subtraction is enough only while freq stays below SampleRate.
            if (phase > Tau) phase -= Tau;
            return Math.Sin(phase);
        }
    }

    // Transposed direct form II, coefficients from the RBJ cookbook. One-pole
    // filters cut off far too gently to keep wind away from bass, so the wind
    // uses these.
    public sealed class Biquad
    {
        double b0, b1, b2, a1, a2;
        double z1, z2;

        public void SetBandPass(double freq, double q)
        {
            // Constant-peak band-pass (b0 = alpha), with all coefficients divided by a0 = 1 +
            // alpha. The centre gain is 1 whatever the Q.
            double w = Tau * freq / SampleRate, alpha = Math.Sin(w) / (2 * q), k = 1 + alpha;
            b0 = alpha / k; b1 = 0; b2 = -alpha / k;
            a1 = -2 * Math.Cos(w) / k; a2 = (1 - alpha) / k;
        }

        public void SetLowPass(double freq, double q)
        {
            double w = Tau * freq / SampleRate, cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q), k = 1 + alpha;
            b0 = (1 - cos) / 2 / k; b1 = (1 - cos) / k; b2 = b0;
            a1 = -2 * cos / k; a2 = (1 - alpha) / k;
        }

        /// <summary>
        /// The state z1/z2 survives coefficient changes, so a filter can be retuned mid-stream
        /// without a click.
        /// </summary>
        public double Process(double x)
        {
            double y = b0 * x + z1;
            z1 = b1 * x - a1 * y + z2;
            z2 = b2 * x - a2 * y;
            return y;
        }
    }

    // One-pole filters as a class rather than as locals, so a sound can hold
    // several, each with its own state.
    public sealed class Filter
    {
        double low;

        public double Low(double x, double cutoff)
        {
            // Coefficient 1 - exp(-2π·fc/fs); e.g. 650 Hz gives about 0.088 per sample.
            low += (1 - Math.Exp(-Tau * cutoff / SampleRate)) * (x - low);
            return low;
        }

        /// <summary>
        /// High shares Low's state, so an instance should get only one of Low or High per sample.
        /// </summary>
        public double High(double x, double cutoff) => x - Low(x, cutoff);
    }

    // === Effects ============================================================

    // A falling low thump under a dull body of noise, with a fluttering
    // rustle on top.
    public static float[] Bump()
    {
        var osc = new Osc();
        var body = new Filter();  // dull "thump"
        var cloth = new Filter(); // fluttering paper rustle

        var rng = new Random(3);
        return Build(0.6, t =>
        {
            // A 3 ms ramp, about 132 samples, so the thump doesn't click in.
            double attack = Math.Min(1, t / 0.003);
            // Descends toward 38 Hz, but never below it.
            double thump = osc.Sine(38 + 70 * Math.Exp(-t * 14))
                * Math.Exp(-t * 8);
            double dull = body.Low(Noise(rng), 650) * Math.Exp(-t * 11) * 3;
            // A 22 Hz tremolo swings the rustle between silence and full level.
            double sharp = cloth.High(Noise(rng), 1200) * (0.5 + 0.5 * Math.Sin(Tau * 22 * t)) * Math.Exp(-t * 6) * 0.35;
            return attack * (thump + dull + sharp);
        });
    }

    // A whistle cut into two to four staccato syllables, for birds.
    public static float[] Chirp(int seed)
    {
        var rng = new Random(seed);

        // Start time, length, and start/end pitch for each syllable.
        var notes = new List<(double at, double len, double f0, double f1)>();
        // Next(3) is 0 to 2, so there are two to four syllables.
        int n = 2 + rng.Next(3);
        double at = 0;

        for (int i = 0; i < n; i++)
        {
            double len = 0.05 + rng.NextDouble() * 0.06;
            double f0 = 2600 + rng.NextDouble() * 1600;
            // The end pitch lies within ±1300 Hz of the start, so pitches span 1300 to 5500 Hz.
            double f1 = f0 + (rng.NextDouble() * 2 - 1) * 1300;
            notes.Add((at, len, f0, f1));
            // Each gap between syllables is 25 to 65 ms. After the loop, `at` also includes the
            // gap after the last syllable.
            at += len + 0.025 + rng.NextDouble() * 0.04;
        }

        var osc = new Osc();

        return Build(at + 0.02, t =>
        {
            foreach (var (start, len, f0, f1) in notes)
            {
                // Syllables never overlap, so at most one matches. The shared oscillator carries
                // its phase from one syllable to the next.
                if (t < start || t > start + len) continue;

                double x = (t - start) / len;
                double f = f0 + (f1 - f0) * x + 160 * Math.Sin(Tau * 38 * (t - start));

                // The half-sine window is zero at both ends of the syllable, so the pitch jump
                // between syllables makes no click.
                return osc.Sine(f) * Math.Sin(Math.PI * x);
            }

            return 0;
        });
    }

    // Thunder: a sharp crack over a long rumble that swells and rolls at two
    // slow, unrelated rates.
    public static float[] Thunder(int seed)
    {
        var rng = new Random(seed);
        var crack = new Filter();
        var rumble = new Biquad();
        rumble.SetLowPass(110, 0.9);
        var body = new Biquad();
        body.SetLowPass(320, 0.7);

        // roll1 and roll2 are periods in seconds (1.3 to 2.3 and 2.9 to 4.3), so the swell rarely
        // repeats.
        double roll1 = 1.3 + rng.NextDouble();
        double roll2 = 2.9 + rng.NextDouble() * 1.4;
        double phase = rng.NextDouble() * Tau;

        return Build(4.8, t =>
        {
            // One noise sample feeds the crack and both low-passes, keeping the layers correlated.
            double n = Noise(rng);
            double snap = crack.Low(n, 2400) * Math.Exp(-t * 18) * 1.6;
            // The swell ranges from 0.1 to 1.0.
            double swell = 0.55 + 0.45 * Math.Sin(Tau * t / roll1 + phase) * Math.Sin(Tau * t / roll2);
            double roll = rumble.Process(n) * 9 * swell + body.Process(n) * 2.5 * Math.Exp(-t * 1.4);

            // Only the rumble gets the 80 ms fade-in; the crack starts at full level.
            return snap + roll * Math.Min(1, t / 0.08) * Math.Exp(-t * 0.7);
        });
    }

    // A dove's coo: three syllables, each bending up and back over its length,
    // softly saturated and low-passed.
    public static float[] Coo()
    {
        // Each syllable: start time, length, base pitch, and its loudness.
        var syllables = new (double at, double len, double f0, double a)[] { (0.00, 0.22, 340, 0.60),
                                                                             (0.30, 0.42, 315, 1.00),
                                                                             (0.80, 0.26, 300, 0.55) };

        var osc = new Osc();
        var soft = new Filter();

        return Build(1.12, t =>
        {
            foreach (var (start, len, f0, amp) in syllables)
            {
                double t1 = t - start;
                // The syllables end at 0.22, 0.72 and 1.06 s, leaving gaps and a 60 ms tail inside
                // the 1.12 s buffer.
                if (t1 < 0 || t1 > len) continue;

                double x = t1 / len;
                double f = f0 * (1 + 0.08 * Math.Sin(Math.PI * x))
                    + 6 * Math.Sin(Tau * 7 * t1);
                double s = osc.Sine(f);

                // Adding s³/4 thickens the tone with odd harmonics before the low-pass softens
                // them. The 1.5 power makes each syllable's onset and release softer.
                return soft.Low(s + 0.25 * s * s * s, 900) * amp * Math.Pow(Math.Sin(Math.PI * x), 1.5);
            }

            // Between syllables the filter is fed zero, so its output decays instead of dropping
            // to zero in one step.
            return soft.Low(0, 900);
        });
    }

    // Notes struck one after another, `step` seconds apart, each held until
    // its own decay.
    public static float[] Arpeggio(double[] notes, double step, double length, double decay, double edge = 0)
        => Build(length, t =>
       {
           double sum = 0;

           for (int i = 0; i < notes.Length; i++)
           {
               double at = t - i * step;
               // Notes start in index order, so once one hasn't started yet, none of the later
               // ones have either.
               if (at < 0) break;

               double f = notes[i];
               // The fundamental and two harmonics give the tone a reedy body;
               // a sine alone sounds like a telephone ringing.
               double v = Math.Sin(Tau * f * at)
                   + 0.3 * Math.Sin(2 * Tau * f * at)
                   + edge * Math.Sin(3 * Tau * f * at);

               // A 6 ms attack per note, then an exponential decay at rate `decay` per second.
               sum += v * Math.Min(1, at / 0.006) * Math.Exp(-at * decay);
           }

           return sum;
       });

    // Sparkles, for the lamp. A major chord under a shared shimmer envelope,
    // so it twinkles rather than sounding like a bell.
    public static float[] Shimmer()
        => Build(0.9, t =>
        (Math.Sin(Tau * 523.25 * t) + Math.Sin(Tau * 659.25 * t) * 0.8 + Math.Sin(Tau * 783.99 * t) * 0.7
            + Math.Sin(Tau * 1046.5 * t) * 0.4)
        * (0.75 + 0.25 * Math.Sin(Tau * 9 * t))
        * Math.Min(1, t / 0.03) * Math.Exp(-t * 4));

    // A stone strike rather than a wind hit. The tones are inharmonic - the
    // 1 : 2.66 : 4.22 ladder is a struck stone's actual partial series.
    public static float[] Clank()
    {
        var rng = new Random(5);
        var dull = new Filter();

        // A 2 ms attack. The noise dies about 2.5 times faster than the tones, so the strike is
        // short and the ring remains.
        return Build(0.45, t =>
        Math.Min(1, t / 0.002)
        * ((Math.Sin(Tau * 410 * t) + 0.6 * Math.Sin(Tau * 1090 * t) + 0.35 * Math.Sin(Tau * 1730 * t))
        * Math.Exp(-t * 12)
        + dull.Low(Noise(rng), 500) * Math.Exp(-t * 30) * 4));
    }

    // Band-passed noise whose centre sweeps up and back down, swelling in
    // quickly and dying away at the end.
    public static float[] Whoosh()
    {
        var rng = new Random(7);
        var band = new Biquad();

        return Build(0.5, t =>
        {
            double u = t / 0.5;
            // Coefficients are recomputed every sample. The centre runs 500 → 1900 → 500 Hz over
            // the half second.
            band.SetBandPass(500 + 1400 * Math.Sin(Math.PI * u), 1.2);

            // The envelope peaks at about 0.18 s and reaches zero at about 0.36 s, then stays at
            // zero for the rest of the buffer.
            return band.Process(Noise(rng)) * Math.Sin(Math.PI * Math.Min(1, u * 1.4));
        });
    }

    // A single pitch gliding down as it fades.
    public static float[] Swoop()
    {
        double phase = 0;
        return Build(0.6, t =>
       {
           // The pitch falls from 1020 Hz toward 120 Hz and is about 250 Hz at 0.6 s.
           double f = 900 * Math.Exp(-t * 3.2) + 120;
           phase += Tau * f / SampleRate;
           return Math.Sin(phase) * Math.Min(1, t / 0.01) * Math.Exp(-t * 4);
       });
    }

    // === Wrapping ===========================================================

    // 16-bit PCM, which is what the SoundEffect constructor takes.
    public static SoundEffect ToEffect(float[] samples, bool stereo = false)
    {
        var bytes = new byte[samples.Length * 2];

        for (int i = 0; i < samples.Length; i++)
        {
            // Clamping before scaling keeps the cast from wrapping. Scaling by 32767 maps -1 to
            // -32767, so the range is symmetric.
            var s = (short)(Math.Clamp(samples[i], -1, 1) * 32767);
            // Little-endian: low byte first.
            bytes[i * 2] = (byte)s;
            bytes[i * 2 + 1] = (byte)(s >> 8);
        }

        // With stereo, samples must already be interleaved L,R, so a frame is two floats.
        return new SoundEffect(bytes, SampleRate, stereo ? AudioChannels.Stereo : AudioChannels.Mono);
    }
    /// <summary>
    /// Uniform in [-1, 1).
    /// </summary>
    public static double Noise(Random rng) => rng.NextDouble() * 2 - 1;

    // Renders a wave, normalises it to its peak and fades the first and last
    // 110 samples so it neither starts nor ends with a click.
    static float[] Build(double seconds, Func<double, double> wave)
    {
        // Truncates: 0.6 s gives 26460 samples. `seconds` must give at least one sample, because
        // Max throws on an empty array.
        var samples = new float[(int)(seconds * SampleRate)];

        for (int i = 0; i < samples.Length; i++)
            samples[i] = (float)wave(i / (double)SampleRate);

        float peak = samples.Max(MathF.Abs);
        // Short buffers fade over half their length, so the fade-in and fade-out never overlap.
        int fade = Math.Min(samples.Length / 2, 110);

        for (int i = 0; i < samples.Length; i++)
        {
            float edge = Math.Min(1f, (float)Math.Min(i, samples.Length - 1 - i) / fade);
            // A silent buffer stays all zeros instead of being divided by zero.
            samples[i] = peak > 0 ? samples[i] / peak * edge : 0;
        }

        return samples;
    }
}
