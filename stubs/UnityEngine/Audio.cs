/* Stand-in for the engine's audio types: AudioClip (holds its samples), AudioSource (holds its
   settings and play state), AudioListener and AudioMixerGroup. Nothing is heard. Written from the
   public engine API (not the engine's code). */
using System;

namespace UnityEngine
{
    /// <summary>Sound samples.</summary>
    public sealed partial class AudioClip : Object
    {
        private float[] data = new float[0];

        /// <summary>Samples per channel.</summary>
        public int samples { get; private set; }
        /// <summary>Number of channels.</summary>
        public int channels { get; private set; }
        /// <summary>Samples per second.</summary>
        public int frequency { get; private set; }
        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples samples per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Writes interleaved samples from offsetSamples on; false when they do not fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }

        /// <summary>Reads interleaved samples from offsetSamples on; false when they do not fit.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length);
            return true;
        }
    }

    /// <summary>How a sound fades with distance.</summary>
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Plays a clip (here: holds what would be heard, and for how long).</summary>
    public partial class AudioSource : Behaviour
    {
        [NonSerialized] private double startedAt = double.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        /// <summary>The mixer group the sound goes through.</summary>
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Starts the clip from the beginning.</summary>
        public void Play() => startedAt = Time.timeAsDouble;
        /// <summary>True from Play until the clip has run out (looping: for good).</summary>
        public bool isPlaying =>
            clip && enabled && gameObject.activeInHierarchy && !double.IsNegativeInfinity(startedAt)
            && (loop || Time.timeAsDouble - startedAt < clip.length);
    }

    /// <summary>Where sound is heard from.</summary>
    public partial class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    /// <summary>A group in an audio mixer.</summary>
    public partial class AudioMixerGroup : Object { }
}
