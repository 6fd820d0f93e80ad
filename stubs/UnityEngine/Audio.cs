// Stand-in for the Unity engine: clips, sources, the listener and cameras. Nothing is heard; a
// source keeps its playhead and playing state as Unity's does.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>
        /// Only the name and length are kept. Channels and stream are ignored, so there is no
        /// channels value or sample data, unlike Unity's clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = lengthSamples / (float)frequency };
    }

    public class AudioSource : Behaviour
    {
        private readonly List<float> oneShotsLeft = new List<float>();
        private float volumeLevel = 1f;
        private float playhead;
        private bool playing;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float volume
        {
            get => volumeLevel;
            set => volumeLevel = Mathf.Clamp01(value);
        }

        public float time
        {
            get => playhead;
            set => playhead = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        /// <summary>True while the clip plays or a one-shot has not yet run its length.</summary>
        public bool isPlaying => playing || oneShotsLeft.Count > 0;

        public void Play()
        {
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
            playhead = 0f;
            oneShotsLeft.Clear();
        }

        public void PlayOneShot(AudioClip oneShot)
        {
            oneShotsLeft.Add(oneShot.length);
        }

        internal void Advance(float seconds)
        {
            for (int i = oneShotsLeft.Count - 1; i >= 0; i--)
            {
                oneShotsLeft[i] -= seconds;
                if (oneShotsLeft[i] <= 0f)
                {
                    oneShotsLeft.RemoveAt(i);
                }
            }

            if (!playing || !enabled || !gameObject.activeInHierarchy)
            {
                return;
            }

            playhead += seconds;
            if (playhead >= clip.length)
            {
                if (loop && clip.length > 0f)
                {
                    playhead = Mathf.Repeat(playhead, clip.length);
                }
                else
                {
                    Stop();
                }
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main =>
            EngineHost.GameObjects
                .Where(o => o.activeInHierarchy && o.tag == "MainCamera")
                .Select(o => o.GetComponent<Camera>())
                .FirstOrDefault(c => c != null && c.enabled);
    }
}
