/*
 * Streams stereo flight wind that follows the carpet's motion. Fill writes interleaved frames:
 * each frame it eases the smoothed speed and climb toward the Speed and Climb properties, advances
 * time, and every 32 frames lets Retune re-derive each channel's filter tunings and levels from
 * gust noise, speed, climb and Rain. Sample then draws one noise value per channel, passes it
 * through four biquads, sums them by level and soft-clips the mix. Both channels share the
 * smoothed state but keep their own random stream and gust time offset, so left and right differ.
 * The properties can be changed between Fill calls and take effect gradually.
 */
using System;
using SkyCarpet.Game;

namespace SkyCarpet.Audio;

// The wind of flight, streamed: two channels of noise, each through a rumble,
// a rush, a whistle and a rain hiss, retuned every few samples from the
// carpet's speed and climb.
sealed class WindSynth
{
    const int Rate = SoundSynth.SampleRate;
    /// <summary>
    /// Per-frame easing factor: at 0.0003 the smoothed value covers about 63% of a step in roughly
    /// 3,300 frames, about 75 ms at 44,100 Hz, so sudden control changes don't click.
    /// </summary>
    const float Glide = 0.0003f;
    /// <summary>
    /// Retuning every 32 frames means about 1,378 filter updates per second, which is far cheaper
    /// than recomputing the coefficients every sample.
    /// </summary>
    const int RetuneEvery = 32;
    const float Master = 0.22f;

    double time;
    float speed;
    float climb;

    public float Speed { get; set; }
    public float Climb { get; set; }
    public float Rain { get; set; }

    /// <summary>
    /// The different seeds give each channel its own noise. Offsetting the second channel by 37
    /// seconds in gust time puts its gusts out of step with the first.
    /// </summary>
    readonly Channel[] channels = { new Channel(11, 0), new Channel(23, 37) };
    /// <summary>
    /// Starts full so the very first frame retunes. Without that, the first 32 frames would run
    /// through filters that have no coefficients set yet.
    /// </summary>
    int sinceRetune = RetuneEvery;

    /// <summary>
    /// The buffer is written with a fixed stride of 2, one slot per channel, so it must hold at
    /// least frames * 2 floats.
    /// </summary>
    public void Fill(Span<float> interleaved, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            speed += (Speed - speed) * Glide;
            climb += (Climb - climb) * Glide;
            time += 1.0 / Rate;

            if (++sinceRetune >= RetuneEvery)
            {
                sinceRetune = 0;
                foreach (var c in channels)
                    Retune(c);
            }

            for (int ch = 0; ch < channels.Length; ch++)
                interleaved[i * 2 + ch] = Sample(channels[ch]);
        }
    }

    void Retune(Channel c)
    {
        float at = (float)time + c.GustOffset;
        float gust = Noise.Value(7, at * 0.22f, 0.5f);
        float drift = Noise.Value(8, at * 0.9f, 0.5f);
        float wander = Noise.Value(9, at * 0.08f, 0.5f);
        // This grows a little faster than speed at the top end. For example, speed 0.5 gives a
        // push of about 0.41, and speed 1 gives 1.
        float push = MathF.Pow(speed, 1.3f);
        float lift = MathF.Abs(climb);

        // Band-pass gains scale with the square root of the inverse bandwidth,
        // so a narrow band is as loud as a wide one.
        float rushFreq = 170 + 420 * speed + 160 * lift + 120 * (drift - 0.5f) * (0.3f + speed);
        c.Rush.SetBandPass(rushFreq, 0.8f);
        // Worked case at rest, with speed 0, lift 0 and drift 0.5: the centre is 170 Hz and the
        // bandwidth is 170 / 0.8 = 212.5. That gives sqrt(22050 / 212.5), which is about 10.2.
        c.RushGain = MathF.Sqrt(Rate / 2f / (rushFreq / 0.8f));
        c.RushLevel = 0.035f + 0.3f * push * (0.55f + 0.6f * gust) + 0.12f * lift;

        c.Rumble.SetLowPass(90 + 60 * speed, 0.7f);
        // Rumble is silent when speed is 0, and it scales with the square of gust, so it only
        // comes through in strong gusts.
        c.RumbleLevel = 1.6f * speed * gust * gust;

        float whistleFreq = 620 + 500 * wander + 260 * speed;
        c.Whistle.SetBandPass(whistleFreq, 9);
        c.WhistleGain = MathF.Sqrt(Rate / 2f / (whistleFreq / 9));
        c.WhistleLevel = 0.025f * Noise.Smooth(0.45f, 1, speed) * Noise.Smooth(0.5f, 0.85f, gust);

        c.Hiss.SetBandPass(3800 + 600 * (drift - 0.5f), 0.6f);
        // This gain uses the fixed 3800 Hz centre, not the drifting one, so it stays constant
        // while the hiss band moves. HissLevel is zero whenever Rain is 0.
        c.HissGain = MathF.Sqrt(Rate / 2f / (3800f / 0.6f));
        c.HissLevel = 0.1f * Rain * (0.8f + 0.4f * gust);
    }

    static float Sample(Channel c)
    {
        double n = SoundSynth.Noise(c.Rng);
        double mix = c.Rumble.Process(n) * c.RumbleLevel
            + c.Rush.Process(n) * c.RushGain * c.RushLevel
            + c.Whistle.Process(n) * c.WhistleGain * c.WhistleLevel
            + c.Hiss.Process(n) * c.HissGain * c.HissLevel;

        // The mix is scaled by 0.055 overall, then passed through tanh, which bends loud peaks
        // smoothly and keeps every output strictly inside -1 to 1.
        return (float)Math.Tanh(mix * Master * 0.25);
    }

    /// <summary>
    /// Per-channel filter state plus the levels and gains that Retune writes and Sample reads.
    /// </summary>
    sealed class Channel
    {
        public readonly Random Rng;
        public readonly SoundSynth.Biquad Rumble;
        public readonly SoundSynth.Biquad Rush;
        public readonly SoundSynth.Biquad Whistle;
        public readonly SoundSynth.Biquad Hiss;
        public readonly float GustOffset;
        public float RumbleLevel;
        public float RushLevel;
        public float WhistleLevel;
        public float RushGain;
        public float WhistleGain;
        public float HissGain;
        public float HissLevel;

        public Channel(int seed, float gustOffset)
        {
            Rng = new Random(seed);
            Rumble = new SoundSynth.Biquad();
            Rush = new SoundSynth.Biquad();
            Whistle = new SoundSynth.Biquad();
            Hiss = new SoundSynth.Biquad();
            GustOffset = gustOffset;
        }
    }
}
