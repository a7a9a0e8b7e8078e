using System;
using System.Collections.Generic;
using UnityEngine;
using CursedCargo.Config;
using CursedCargo.Data;

namespace CursedCargo.Audio
{
    /// <summary>
    /// Every cue is synthesised in code on first use, so the plug-in ships no audio files.
    /// Interface cues play flat from one hidden source; world cues each get a short-lived 3D source.
    /// </summary>
    public static class ProceduralSfx
    {
        private const int SampleRate = 44100;
        private const double TwoPi = 2.0 * Math.PI;

        private static readonly Dictionary<AnomalyAudioProfile, AudioClip> _profileClips = new();
        private static AudioClip? _scanPing;
        private static AudioClip? _comboFanfare;
        private static AudioClip? _contractComplete;
        private static AudioClip? _explosion;
        private static AudioSource? _uiSource;
        private static bool _initialized;

        public static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before building: if synthesis throws, cues stay silent rather than retrying on
            // every play.
            _initialized = true;

            // One seed shared in a fixed order makes the noisy clips identical on every run.
            var rng = new System.Random(1337);
            AddProfileClip(AnomalyAudioProfile.Geiger, Geiger(rng));
            AddProfileClip(AnomalyAudioProfile.Siren, Siren());
            AddProfileClip(AnomalyAudioProfile.MidasChime, MidasChime());
            AddProfileClip(AnomalyAudioProfile.VolatileTick, VolatileTick(rng));
            AddProfileClip(AnomalyAudioProfile.MagneticHum, MagneticHum());
            AddProfileClip(AnomalyAudioProfile.QuantumGlitch, QuantumGlitch(rng));
            AddProfileClip(AnomalyAudioProfile.ParasiticThud, ParasiticThud());
            AddProfileClip(AnomalyAudioProfile.EldritchWhisper, EldritchWhisper(rng));
            AddProfileClip(AnomalyAudioProfile.Crystal, Crystal());
            AddProfileClip(AnomalyAudioProfile.CryoShimmer, CryoShimmer());
            AddProfileClip(AnomalyAudioProfile.DynamoPulse, DynamoPulse());

            _scanPing = MakeClip("ScanPing", ScanPing());
            _comboFanfare = MakeClip("ComboFanfare", ComboFanfare());
            _contractComplete = MakeClip("ContractComplete", ContractComplete());
            _explosion = MakeClip("Explosion", Explosion(rng));
        }

        public static void PlayScanPing()
        {
            if (Ready()) PlayUi(_scanPing, 0.55f);
        }

        public static void PlayComboFanfare()
        {
            if (Ready()) PlayUi(_comboFanfare, 0.8f);
        }

        public static void PlayContractComplete()
        {
            if (Ready()) PlayUi(_contractComplete, 0.8f);
        }

        public static void PlayExplosion(Vector3 position)
        {
            if (Ready()) PlayWorld(_explosion, position, 1f, 1f, 40f);
        }

        public static void PlayAtPoint(AnomalyAudioProfile profile, Vector3 position, float volume, float pitch, float maxDistance)
        {
            if (profile == AnomalyAudioProfile.None || !Ready()) return;
            if (_profileClips.TryGetValue(profile, out var clip))
                PlayWorld(clip, position, volume, pitch, maxDistance);
        }

        /// <summary>
        /// Gate for every Play call. It builds the clips on demand because a cue can fire before
        /// the runtime host's Start has run.
        /// </summary>
        private static bool Ready()
        {
            if (!ModConfig.EnableProceduralAudio.Value) return false;
            EnsureInitialized();
            return true;
        }

        private static void PlayUi(AudioClip? clip, float volume)
        {
            if (clip == null) return;
            // Unity's == also reports a destroyed source as null, so a lost one is rebuilt here.
            if (_uiSource == null)
            {
                var go = new GameObject("CursedCargo_UiSfx") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _uiSource = go.AddComponent<AudioSource>();
            }

            // PlayOneShot lets a fanfare and a chime that land together overlap instead of one
            // cutting the other off.
            _uiSource.PlayOneShot(clip, volume * ModConfig.AudioVolume.Value);
        }

        private static void PlayWorld(AudioClip? clip, Vector3 position, float volume, float pitch, float maxDistance)
        {
            if (clip == null) return;
            var go = new GameObject("CursedCargo_Sfx") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume * ModConfig.AudioVolume.Value;
            source.pitch = pitch;
            source.spatialBlend = 1f;
            source.maxDistance = maxDistance;
            source.Play();
            // A hidden object outlives scene loads, so only this timer removes it. Pitch scales
            // playback speed, hence length / pitch.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.05f, pitch) + 0.1f);
        }

        private static void AddProfileClip(AnomalyAudioProfile profile, float[] samples)
        {
            _profileClips[profile] = MakeClip(profile.ToString(), samples);
        }

        private static AudioClip MakeClip(string name, float[] samples)
        {
            // Scaling to one RMS level, capped at a 0.85 peak, keeps dense tones like the siren from
            // drowning sparse ones like the Geiger, so the callers' volumes alone set the mix.
            float peak = 0f;
            double energy = 0.0;
            foreach (float s in samples)
            {
                peak = Mathf.Max(peak, Mathf.Abs(s));
                energy += s * s;
            }
            float rms = (float)Math.Sqrt(energy / samples.Length);
            float gain = peak > 0f ? Mathf.Min(0.85f / peak, 0.2f / rms) : 0f;

            // Short edge fades stop a clip that starts or ends mid-wave from clicking.
            int fadeIn = SampleRate / 1000;
            int fadeOut = SampleRate / 200;
            for (int i = 0; i < samples.Length; i++)
            {
                float edge = Mathf.Min(1f, Mathf.Min((i + 1f) / fadeIn, (samples.Length - i) / (float)fadeOut));
                samples[i] *= gain * edge;
            }

            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static float[] Alloc(float seconds) => new float[Mathf.RoundToInt(seconds * SampleRate)];

        private static float Noise(System.Random rng) => (float)(rng.NextDouble() * 2.0 - 1.0);

        // Phase is computed in double: float loses precision on the large arguments of high notes.
        private static float Sine(double hz, int sample) => (float)Math.Sin(TwoPi * hz * sample / SampleRate);

        /// <summary>
        /// Adds a struck tone at <paramref name="startSeconds"/>. Each partial rings at
        /// f0 * Ratio, and higher partials die away faster, as they do on real bells and glass.
        /// </summary>
        private static void AddStrike(float[] d, float startSeconds, double f0, float decaySeconds, params (float Ratio, float Amp)[] partials)
        {
            int start = Mathf.RoundToInt(startSeconds * SampleRate);
            foreach (var (ratio, amp) in partials)
            {
                float tau = decaySeconds / Mathf.Sqrt(ratio) * SampleRate;
                for (int i = 0; start + i < d.Length; i++)
                    d[start + i] += amp * Sine(f0 * ratio, i) * Mathf.Exp(-i / tau);
            }
        }

        private static float[] Geiger(System.Random rng)
        {
            var d = Alloc(0.5f);
            int clickLength = SampleRate / 250;
            // Uneven gaps (10-135 ms) are what make it read as radiation rather than a clock.
            for (int at = rng.Next(SampleRate / 50); at < d.Length; at += SampleRate / 100 + rng.Next(SampleRate / 8))
            {
                float amp = 0.5f + 0.5f * (float)rng.NextDouble();
                for (int i = 0; i < clickLength && at + i < d.Length; i++)
                    d[at + i] += amp * Noise(rng) * Mathf.Exp(-i / (SampleRate * 0.0007f));
            }
            return d;
        }

        private static float[] Siren()
        {
            var d = Alloc(1.2f);
            double phase = 0.0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)d.Length;
                // sin² runs 0 -> 1 -> 0, so the pitch rises and falls once per clip.
                float sweep = Mathf.Sin(Mathf.PI * t);
                phase += TwoPi * (520.0 + 560.0 * sweep * sweep) / SampleRate;
                // Soft clipping adds the reedy harmonics of a mechanical siren.
                d[i] = MathF.Tanh(2.5f * (float)Math.Sin(phase)) * Mathf.Min(1f, 12f * Mathf.Min(t, 1f - t));
            }
            return d;
        }

        private static float[] MidasChime()
        {
            var d = Alloc(1.4f);
            // Two quick strikes, the second a fifth up, like coins landing on a pile.
            AddStrike(d, 0f, 1046.5, 0.45f, (1f, 1f), (2f, 0.5f), (2.4f, 0.35f), (3f, 0.25f), (4.2f, 0.15f));
            AddStrike(d, 0.11f, 1568.0, 0.55f, (1f, 0.8f), (2f, 0.4f), (2.4f, 0.3f), (3f, 0.2f), (4.2f, 0.12f));
            return d;
        }

        private static float[] VolatileTick(System.Random rng)
        {
            var d = Alloc(0.08f);
            for (int i = 0; i < d.Length; i++)
            {
                float transient = Noise(rng) * 0.5f * Mathf.Exp(-i / (SampleRate * 0.002f));
                d[i] = (0.8f * Sine(2600.0, i) + transient) * Mathf.Exp(-i / (SampleRate * 0.012f));
            }
            return d;
        }

        private static float[] MagneticHum()
        {
            var d = Alloc(1.5f);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)d.Length;
                // 110 Hz against 113 Hz beats three times a second; the harmonics keep it audible
                // on small speakers.
                float hum = Sine(110.0, i) + Sine(113.0, i)
                    + 0.5f * (Sine(220.0, i) + Sine(226.0, i))
                    + 0.25f * (Sine(330.0, i) + Sine(339.0, i));
                d[i] = hum * Mathf.Min(1f, 6f * Mathf.Min(t, 1f - t));
            }
            return d;
        }

        private static float[] QuantumGlitch(System.Random rng)
        {
            var d = Alloc(0.6f);
            double hz = 0.0;
            int stepEnd = 0;
            float held = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                if (i >= stepEnd)
                {
                    // Each 25-75 ms step jumps to a random semitone within two octaves.
                    hz = 220.0 * Math.Pow(2.0, rng.Next(25) / 12.0);
                    stepEnd = i + SampleRate / 40 + rng.Next(SampleRate / 20);
                }
                // Holding every 8th sample and rounding to quarter steps gives the crushed edge.
                if (i % 8 == 0) held = Mathf.Round(Sine(hz, i) * 4f) / 4f;
                d[i] = held;
            }
            return d;
        }

        private static float[] ParasiticThud()
        {
            var d = Alloc(0.4f);
            double phase = 0.0;
            for (int i = 0; i < d.Length; i++)
            {
                float seconds = i / (float)SampleRate;
                phase += TwoPi * (45.0 + 110.0 * Mathf.Exp(-seconds / 0.04f)) / SampleRate;
                d[i] = ((float)Math.Sin(phase) + 0.3f * (float)Math.Sin(2.0 * phase)) * Mathf.Exp(-seconds / 0.09f);
            }
            return d;
        }

        private static float[] EldritchWhisper(System.Random rng)
        {
            var d = Alloc(2.2f);
            float low = 0f, band = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)d.Length;
                float seconds = i / (float)SampleRate;
                // A drifting band-pass centre (600-2200 Hz) makes the noise sound like breathy,
                // shifting syllables.
                float centre = 1400f + 800f * Mathf.Sin(2f * Mathf.PI * 1.3f * seconds) * Mathf.Sin(2f * Mathf.PI * 0.45f * seconds + 1f);
                // Chamberlin state-variable filter; stable while f stays well below 1.
                float f = 2f * Mathf.Sin(Mathf.PI * centre / SampleRate);
                low += f * band;
                float high = Noise(rng) - low - 0.35f * band;
                band += f * high;
                float swell = Mathf.Sin(Mathf.PI * t);
                float syllables = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 3.1f * seconds);
                d[i] = band * swell * swell * syllables;
            }
            return d;
        }

        private static float[] Crystal()
        {
            var d = Alloc(1.8f);
            // Free-bar mode ratios (1, 2.76, 5.40) ring glassier than the bell's, and the slightly
            // detuned twin of the fundamental adds a slow 5 Hz beat.
            AddStrike(d, 0f, 1318.5, 0.9f, (1f, 1f), (1.004f, 0.6f), (2.76f, 0.4f), (5.4f, 0.2f));
            return d;
        }

        private static float[] CryoShimmer()
        {
            var d = Alloc(1.3f);
            double[] partials = { 2637.0, 3136.0, 3951.1, 4698.6, 5274.0, 6271.9 };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)d.Length;
                float seconds = i / (float)SampleRate;
                float sum = 0f;
                for (int p = 0; p < partials.Length; p++)
                {
                    // Each partial flickers at its own rate, so the cluster glitters instead of
                    // whistling.
                    float flicker = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (6f + 2.7f * p) * seconds + 1.9f * p);
                    sum += Sine(partials[p], i) * flicker / (1f + 0.3f * p);
                }
                d[i] = sum * Mathf.Min(1f, 8f * t) * Mathf.Pow(1f - t, 1.5f);
            }
            return d;
        }

        private static float[] DynamoPulse()
        {
            var d = Alloc(0.75f);
            const float beatSeconds = 0.125f;
            for (int i = 0; i < d.Length; i++)
            {
                float sinceBeat = i / (float)SampleRate % beatSeconds;
                float tone = Sine(330.0, i) + 0.4f * Sine(660.0, i) + 0.2f * Sine(990.0, i);
                float gate = Mathf.Min(1f, sinceBeat * 400f) * Mathf.Exp(-sinceBeat / 0.035f);
                d[i] = tone * gate;
            }
            return d;
        }

        private static float[] ScanPing()
        {
            var d = Alloc(0.35f);
            AddStrike(d, 0f, 1760.0, 0.08f, (1f, 1f), (2f, 0.15f));
            return d;
        }

        private static float[] ComboFanfare()
        {
            var d = Alloc(1.0f);
            double[] notes = { 523.25, 659.26, 783.99, 1046.5 };
            // Odd harmonics give a brassy voice; the top note rings longest so the run lands.
            for (int n = 0; n < notes.Length; n++)
                AddStrike(d, 0.09f * n, notes[n], n == notes.Length - 1 ? 0.35f : 0.12f, (1f, 1f), (3f, 0.3f), (5f, 0.15f));
            return d;
        }

        private static float[] ContractComplete()
        {
            var d = Alloc(1.1f);
            AddStrike(d, 0f, 783.99, 0.25f, (1f, 1f), (2f, 0.3f), (3f, 0.12f));
            AddStrike(d, 0.16f, 1046.5, 0.4f, (1f, 1f), (2f, 0.3f), (3f, 0.12f));
            return d;
        }

        private static float[] Explosion(System.Random rng)
        {
            var d = Alloc(2.0f);
            float burst = 0f, rumble = 0f;
            float rumbleCoeff = 1f - Mathf.Exp(-2f * Mathf.PI * 120f / SampleRate);
            double phase = 0.0;
            for (int i = 0; i < d.Length; i++)
            {
                float seconds = i / (float)SampleRate;
                float n = Noise(rng);
                // The burst's low-pass closes as it decays, so the crack dulls into debris.
                float cutoff = 300f + 5000f * Mathf.Exp(-seconds / 0.12f);
                burst += (1f - Mathf.Exp(-2f * Mathf.PI * cutoff / SampleRate)) * (n - burst);
                rumble += rumbleCoeff * (n - rumble);
                phase += TwoPi * (30.0 + 50.0 * Mathf.Exp(-seconds / 0.15f)) / SampleRate;
                d[i] = burst * Mathf.Exp(-seconds / 0.25f)
                    + 8f * rumble * Mathf.Exp(-seconds / 0.7f)
                    + 0.6f * (float)Math.Sin(phase) * Mathf.Exp(-seconds / 0.4f);
            }
            return d;
        }
    }
}
