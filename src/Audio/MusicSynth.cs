namespace SkyCarpet.Audio;

using System;

/// <summary>
/// The whole soundtrack, made by the same machine that makes the sounds.
/// Each score has an intro, a section A, a varied section B and an outro.
/// Plucked strings roll through the chord in the intro and outro and strum
/// it in between, over bass, frame drum, darbuka and shaker, with a melody
/// played once in A and again in B.
/// Every timing and loudness is nudged around the grid so it reads human.
/// </summary>
internal static class MusicSynth {
	private const int Rate = SoundSynth.SampleRate;
	private const double Tail = 3.0;
	private const float Peak = 0.9f;

	// Chord indices into Voicing.
	private const int Em = 0, D = 1, Am = 2, F = 3;

	// Human feel: onsets drift tens of ms off the grid, loudness a little more.
	private const double Jitter = 0.014;
	/// <summary>
	/// Human scales a velocity by 0.875 to 1.125, so 0.8 lands between 0.7 and 0.9.
	/// </summary>
	private const float Spread = 0.25f;

	// Per-thread so two threads never share one generator; reseeded per render.
	[ThreadStatic] private static Random? feel;

	/// <summary>Converts a MIDI note number to hertz.</summary>
	private static double Hz(double midi) => 440d * Math.Pow(2d, (midi - 69d) / 12d);

	/// <summary>
	/// Before any Render on this thread, the generator falls back to seed 1.
	/// </summary>
	private static Random Feel => feel ??= new Random(1);

	/// <summary>A beat's onset, nudged off the grid and never before the start.</summary>
	private static int At(double seconds) => Math.Max(0, (int)((seconds + (Feel.NextDouble() - 0.5) * Jitter) * Rate));

	/// <summary>An accent's strength, varied so no two bars play it alike.</summary>
	private static float Human(float vel) => vel * (1f - (Spread / 2f) + (Spread * Feel.NextSingle()));

	/// <summary>Voicings per chord, as MIDI notes from the lowest string up.</summary>
	private static readonly int[][] Voicing = {
		new[] { 40, 47, 52, 55, 59, 64 }, // Em
		new[] { 50, 57, 62, 66 },         // D
		new[] { 45, 52, 57, 60, 64 },     // Am
		new[] { 41, 48, 53, 57, 60, 65 }, // F
	};

	/// <summary>The title piece: 100 bpm over 24 bars.</summary>
	public static readonly Score Title = new(
		Bpm: 100, Bars: 24, SectionA: 4, SectionB: 12, Outro: 20,
		Phrase: [Em, Em, D, Em, Am, F, Em, Em],
		Tune: [
			(0, 0.0, 64), (0, 0.5, 65), (0, 1.0, 67), (0, 2.0, 69), (0, 2.5, 67), (0, 3.0, 65), (0, 3.5, 64),
			(1, 0.0, 71), (1, 1.5, 69), (1, 2.0, 67), (1, 3.0, 65), (1, 3.5, 67),
			(2, 0.0, 69), (2, 1.0, 72), (2, 1.5, 74), (2, 2.0, 72), (2, 3.0, 69),
			(3, 0.0, 67), (3, 0.5, 69), (3, 1.0, 67), (3, 1.5, 65), (3, 2.0, 64),
			(4, 0.0, 69), (4, 0.5, 72), (4, 1.0, 76), (4, 2.0, 74), (4, 2.5, 72), (4, 3.0, 69),
			(5, 0.0, 77), (5, 1.0, 76), (5, 1.5, 74), (5, 2.0, 72), (5, 3.0, 69),
			(6, 0.0, 71), (6, 0.5, 72), (6, 1.0, 71), (6, 1.5, 69), (6, 2.0, 67), (6, 3.0, 65),
			(7, 0.0, 64)
		],
		Strum: [true, null, true, false, null, false, true, false],
		Seed: 100);

	/// <summary>The flight piece: 108 bpm over 32 bars.</summary>
	public static readonly Score Flight = new(
		Bpm: 108, Bars: 32, SectionA: 4, SectionB: 16, Outro: 28,
		Phrase: [Em, F, Em, D, Am, Am, F, Em],
		Tune: [
			(0, 0.0, 71), (0, 1.0, 72), (0, 1.5, 71), (0, 2.0, 69), (0, 3.0, 67),
			(1, 0.0, 69), (1, 0.5, 72), (1, 1.0, 77), (1, 2.0, 76), (1, 3.0, 72),
			(2, 0.0, 71), (2, 1.5, 67), (2, 2.0, 69), (2, 2.5, 67), (2, 3.0, 64),
			(3, 0.0, 74), (3, 1.0, 72), (3, 1.5, 69), (3, 2.0, 74),
			(4, 0.0, 76), (4, 1.0, 72), (4, 2.0, 69), (4, 3.0, 72),
			(5, 0.0, 71), (5, 0.5, 72), (5, 1.0, 74), (5, 2.0, 76), (5, 3.0, 74),
			(6, 0.0, 72), (6, 1.0, 69), (6, 1.5, 72), (6, 2.0, 77), (6, 3.0, 76),
			(7, 0.0, 71), (7, 2.0, 64)
		],
		Strum: [true, false, true, false, true, false, true, false],
		Seed: 108);

	/// <summary>
	/// Picking shape for a rolled bar: which chord note each 8th plays, up
	/// from the root and back down.
	/// </summary>
	private static readonly int[] Picking = { 0, 2, 3, 4, 5, 4, 3, 2 };

	/// <summary>
	/// Phrase and Strum are indexed 0 to 7, so each needs 8 entries. A null Strum entry rests on
	/// that 8th.
	/// </summary>
	public sealed record Score(double Bpm, int Bars, int SectionA, int SectionB, int Outro,
		int[] Phrase, (int Bar, double Beat, int Midi)[] Tune, bool?[] Strum, int Seed);

	/// <summary>Renders a score as interleaved stereo samples, its tails folded back so it loops, normalised.</summary>
	public static float[] Render(Score score) {
		// Reseeding here makes each score render the same every time. Every sound draws from this
		// one generator in call order, so adding, removing or reordering any Human, At or noise
		// call changes every random value after it.
		feel = new Random(score.Seed);
		double beat = 60d / score.Bpm;
		double bar = beat * 4d;
		int length = (int)(score.Bars * bar * Rate);
		int frames = (int)((score.Bars * bar + Tail) * Rate);
		float[] left = new float[frames];
		float[] right = new float[frames];
		// The strings, which ring through the body filter.
		float[] ringL = new float[frames];
		float[] ringR = new float[frames];

		for (int b = 0; b < score.Bars; b++) {
			double t = b * bar;
			bool mainSection = b >= score.SectionA && b < score.Outro;
			// Phrase is read only from SectionA onward, so the index is never negative, and it
			// must hold 8 chords. Intro and outro always use Em.
			int[] chord = Voicing[mainSection ? score.Phrase[(b - score.SectionA) % 8] : Em];
			// Intro and outro bars roll through the chord note by note.
			bool rolled = !mainSection;
			// Section B doubles the strums, adds a frame drum and plays the darbuka louder.
			bool variant = b >= score.SectionB && b < score.Outro;

			if (rolled) {
				for (int s = 0; s < 8; s++) {
					// Picking reaches index 5, but D has only four notes, so its 5th and 6th steps
					// repeat the top note, 66.
					int note = Math.Min(Picking[s], chord.Length - 1);
					String(ringL, ringR, t + s * beat / 2, chord[note],
						vel: s == 0 ? 0.85f : 0.55f, pan: 0.45f, sustain: 0.997);
				}
			} else {
				// Strums on the 8ths the score marks, down or up; each rings into the next.
				for (int s = 0; s < 8; s++) {
					bool? stroke = score.Strum[s];
					if (stroke is bool down) {
						Strum(ringL, ringR, t + s * beat / 2, chord, down,
							vel: s % 4 == 0 ? 0.8f : 0.55f, pan: 0.3f);
					}
				}
				// B doubles the even 8ths with a close second stroke.
				if (variant) {
					for (int s = 0; s < 8; s += 2) {
						if (score.Strum[s] is bool down) {
							// The doubled stroke lands 10 ms after the first one, panned further
							// right.
							Strum(ringL, ringR, t + s * beat / 2 + 0.01, chord, down, vel: 0.45f, pan: 0.75f);
						}
					}
				}
			}

			// Bass, one or two octaves below the chord's root.
			if (!rolled) {
				foreach (double at in new[] { 0.0, 1.5, 2.5 }) {
					// Roots from 48 up drop two octaves, lower ones drop one. D's 50 gives 26,
					// Em's 40 gives 28, Am's 45 gives 33.
					String(ringL, ringR, t + at * beat, chord[0] - (chord[0] >= 48 ? 24 : 12),
						vel: at == 0 ? 0.8f : 0.55f, pan: 0.5f, sustain: 0.995);
				}
			}

			// Frame drum at the start of the bar and at beat 2.5.
			FrameDrum(left, right, t, 0.8f);
			FrameDrum(left, right, t + 2.5 * beat, 0.5f);
			// B adds one at beat 1.5.
			if (variant) {
				FrameDrum(left, right, t + 1.5 * beat, 0.45f);
			}

			// The darbuka plays dum and tak on the 8ths.
			if (!rolled) {
				foreach ((int eighth, bool dum) in new[] { (0, true), (1, false), (3, false), (4, true), (6, false) }) {
					Darbuka(left, right, t + eighth * beat / 2, dum, vel: variant ? 0.75f : 0.6f);
				}
			}

			// The shaker ticks the 8ths, the off-beats louder.
			for (int s = 0; s < 8; s++) {
				Shaker(left, right, t + s * beat / 2, vel: s % 2 == 1 ? 0.6f : 0.35f);
			}
		}

		// The melody, played at section A and again, louder, at section B.
		foreach (int section in new[] { score.SectionA, score.SectionB }) {
			foreach ((int barIn, double beatIn, int midi) in score.Tune) {
				// Tune bars 0 to 7 span 8 bars from each section. In Title, A covers bars 4 to 11
				// and B covers 12 to 19, ending just before the outro at 20.
				String(ringL, ringR, (section + barIn) * bar + beatIn * beat, midi,
					vel: section == score.SectionB ? 0.95f : 0.85f,
					pan: 0.6f, sustain: 0.998, bright: true);
			}
		}

		// The strings' body resonance.
		Body(ringL);
		Body(ringR);
		for (int i = 0; i < frames; i++) {
			left[i] += ringL[i];
			right[i] += ringR[i];
		}

		// The room runs after the strings are mixed in and before the fold, so its echoes past the
		// last bar also wrap to the start.
		Room(left, right);

		// Every tail rings out past the last bar - fold it back in so the loop wraps without a seam.
		for (int i = length; i < frames; i++) {
			left[i - length] += left[i];
			right[i - length] += right[i];
		}
		// The floor keeps the division finite if the render is silent.
		float top = 1e-6f;
		for (int i = 0; i < length; i++) {
			top = MathF.Max(top, MathF.Max(MathF.Abs(left[i]), MathF.Abs(right[i])));
		}
		// The output is interleaved left, right, left, right, with length frames.
		float[] buffer = new float[length * 2];
		for (int i = 0; i < length; i++) {
			buffer[i * 2] = left[i] / top * Peak;
			buffer[i * 2 + 1] = right[i] / top * Peak;
		}
		return buffer;
	}

	/// <summary>
	/// A strum: the chord's notes 11 ms apart, a down stroke from the lowest
	/// string up, an up stroke from the top down over at most four strings.
	/// </summary>
	private static void Strum(float[] left, float[] right, double at, int[] chord,
		bool down, float vel, float pan) {
		// The strum is humanised once so its strings share one strength, and String varies each
		// note again.
		vel = Human(vel);
		// An up stroke sounds only the top four strings, highest first.
		int notes = down ? chord.Length : Math.Min(4, chord.Length);
		for (int i = 0; i < notes; i++) {
			int pitch = down ? i : chord.Length - 1 - i;
			String(left, right, at + i * 0.011, chord[pitch],
				vel: vel * (down ? 0.55f : 0.42f), pan: pan, sustain: 0.9965);
		}
	}

	/// <summary>
	/// A Karplus-Strong pluck in MIDI terms. A melody voice passes
	/// <c>bright</c> - a brighter noise burst and a nearer pluck point.
	/// </summary>
	private static void String(float[] left, float[] right, double at, double midi, float vel, float pan,
		double sustain = 0.997, bool bright = false) {
		vel = Human(vel);
		int start = At(at);
		// The period is a whole number of samples, so high notes land slightly off pitch. The
		// minimum of 2 keeps next different from head.
		int period = Math.Max(2, (int)Math.Round(Rate / Hz(midi)));
		int fade = (int)(Rate * 2.6);
		double[] loop = new double[period];

		// The excitation: a noise burst through a one-pole lowpass.
		double low = 0d;
		double damper = bright ? 0.75 : 0.45;
		for (int i = 0; i < period; i++) {
			low += damper * (Feel.NextDouble() * 2d - 1d - low);
			loop[i] = low;
		}
		// The pluck point: each sample loses half of the one a fraction of the
		// loop behind it, which shapes the timbre.
		int seam = Math.Max(1, (int)(period * (bright ? 0.12 : 0.22)));
		// This runs downward so that loop[i - seam] is always still the unmodified burst. Samples
		// below seam are left as they are.
		for (int i = period - 1; i >= seam; i--) {
			loop[i] -= loop[i - seam] * 0.5;
		}

		int head = 0;
		for (int n = 0; n < fade && start + n < left.Length; n++) {
			int next = (head + 1) % period;
			double sample = loop[head];
			// Averaging neighbours dulls the tone on each pass, and sustain below 1 makes it
			// decay. The nearer sustain is to 1, the longer the note rings.
			loop[head] = sustain * 0.5 * (loop[head] + loop[next]);
			head = next;
			float s = (float)sample * vel * 0.5f;
			// Panning is linear: 0 is fully left, 1 fully right.
			left[start + n] += s * (1f - pan);
			right[start + n] += s * pan;
		}
	}

	/// <summary>
	/// The strings' body: two band-pass resonances added to the signal and a
	/// low-pass over the whole.
	/// </summary>
	private static void Body(float[] signal) {
		SoundSynth.Biquad boom = new();
		boom.SetBandPass(105, 2.5);
		SoundSynth.Biquad body = new();
		body.SetBandPass(230, 2.0);
		SoundSynth.Biquad top = new();
		top.SetLowPass(5200, 0.7);
		for (int i = 0; i < signal.Length; i++) {
			double s = signal[i];
			// Both resonances are added alongside the dry signal, and the sum goes through the
			// low-pass.
			signal[i] = (float)top.Process(s + boom.Process(s) * 0.9 + body.Process(s) * 0.6);
		}
	}

	/// <summary>A frame drum hit: a sine thump falling in pitch, with a short burst of noise.</summary>
	private static void FrameDrum(float[] left, float[] right, double at, float vel) {
		vel = Human(vel);
		int start = At(at);
		int length = (int)(Rate * 0.6);
		// Each hit is tuned a little differently.
		double tuning = 1 + ((Feel.NextDouble() - 0.5) * 0.05);
		double phase = 0;
		double low = 0;
		for (int i = 0; i < length && start + i < left.Length; i++) {
			double time = i / (double)Rate;
			// The pitch falls from 102 Hz towards 62 Hz, and each hit is shifted by up to ±2.5%.
			phase += 2 * Math.PI * (62 + (40 * Math.Exp(-time * 22))) * tuning / Rate;
			low += 0.4 * (Feel.NextDouble() * 2 - 1 - low);
			double sample =
				((Math.Sin(phase) * Math.Exp(-time * 6)) + (low * Math.Exp(-time * 35) * 0.25)) *
				vel * 0.7;
			left[start + i] += (float)(sample * 0.52);
			right[start + i] += (float)(sample * 0.48);
		}
	}

	/// <summary>A darbuka hit: dum is a falling sine thump, tak a burst of filtered noise.</summary>
	private static void Darbuka(float[] left, float[] right, double at, bool dum, float vel) {
		vel = Human(vel);
		int start = At(at);
		int length = (int)((dum ? 0.35 : 0.12) * Rate);
		double phase = 0;
		SoundSynth.Biquad tear = new();
		tear.SetBandPass(3200, 1.4);
		for (int i = 0; i < length && start + i < left.Length; i++) {
			double time = i / (double)Rate;
			double sample;
			if (dum) {
				// The dum falls from 155 Hz towards 95 Hz.
				phase += 2 * Math.PI * (95 + (60 * Math.Exp(-time * 40))) / Rate;
				sample = Math.Sin(phase) * Math.Exp(-time * 11) * 0.55;
			} else {
				sample = tear.Process(Feel.NextDouble() * 2 - 1) * Math.Exp(-time * 55) * 1.6;
			}
			sample *= vel;
			left[start + i] += (float)(sample * 0.45);
			right[start + i] += (float)(sample * 0.55);
		}
	}

	/// <summary>One shaker tick: filtered noise with a quick swell and a fast tail.</summary>
	private static void Shaker(float[] left, float[] right, double at, float vel) {
		vel = Human(vel);
		int start = At(at);
		int length = (int)(Rate * 0.07);
		SoundSynth.Biquad grain = new();
		grain.SetBandPass(7000, 1.2);
		for (int i = 0; i < length && start + i < left.Length; i++) {
			double time = i / (double)Rate;
			// The tick swells linearly over 8 ms while it decays.
			double swell = Math.Min(1, time / 0.008) * Math.Exp(-time * 55);
			double sample = grain.Process(Feel.NextDouble() * 2 - 1) * swell * vel * 0.18;
			left[start + i] += (float)(sample * 0.35);
			right[start + i] += (float)(sample * 0.65);
		}
	}

	/// <summary>
	/// A small room: two echo lines of different lengths, each smoothed and
	/// fed into the other side.
	/// </summary>
	private static void Room(float[] left, float[] right) {
		// These delays are in samples. Their differing lengths keep the left and right echoes from
		// lining up.
		int pathL = 3660, pathR = 5600;
		double[] dlL = new double[pathL], dlR = new double[pathR];
		double wallL = 0, wallR = 0;
		for (int i = 0; i < left.Length; i++) {
			// Each line is read before it is overwritten, so it returns what was written one path
			// length ago.
			double eL = dlL[i % pathL], eR = dlR[i % pathR];
			wallL += 0.35 * (eL - wallL);
			wallR += 0.35 * (eR - wallR);
			// Each side feeds the other at 0.35 through a smoothing filter whose gain never
			// exceeds 1, so the echoes always die away.
			dlL[i % pathL] = left[i] + (wallR * 0.35);
			dlR[i % pathR] = right[i] + (wallL * 0.35);
			left[i] += (float)(wallL * 0.2);
			right[i] += (float)(wallR * 0.2);
		}
	}
}
