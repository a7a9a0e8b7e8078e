// Stand-in for Unity's audio types (UnityEngine): clips hold their samples, and a source prints each cue as it starts.
using System.Globalization;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        internal AudioClip()
        {
        }

        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The engine logs an error and returns null here; throwing makes a bad call obvious.
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new System.ArgumentException("AudioClip.Create needs positive lengthSamples, channels and frequency.");

            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        /// <summary>
        /// As in the engine, the offset counts sample frames, data is interleaved by channel, and
        /// a copy running past the end wraps round to the start.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, write: true);

        public bool GetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, write: false);

        private bool Copy(float[] data, int offsetSamples, bool write)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                int j = (start + i) % _data.Length;
                if (write) _data[j] = data[i];
                else data[i] = _data[j];
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _volume = 1f;

        public AudioClip clip { get; set; }

        /// <summary>
        /// The engine clamps this to 0-1, so a louder request plays, and prints, at full volume.
        /// </summary>
        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;

        public void Play()
        {
            if (clip != null) Print(clip, volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) Print(clip, volume * volumeScale);
        }

        private void Print(AudioClip played, float effectiveVolume)
        {
            string line = spatialBlend > 0f
                ? string.Create(CultureInfo.InvariantCulture, $"sfx> {played.name} vol={effectiveVolume:0.00} pitch={pitch:0.00} at {transform.position} range={maxDistance:0.#}")
                : string.Create(CultureInfo.InvariantCulture, $"sfx> {played.name} vol={effectiveVolume:0.00} (2D)");
            System.Console.WriteLine(line);
        }
    }
}
