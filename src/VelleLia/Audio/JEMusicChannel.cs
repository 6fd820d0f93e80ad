using System.Collections.Generic;
using UnityEngine;

namespace VelleLia.Audio
{
    /// <summary>
    /// One "piano" channel: keeps a synced playhead, and drops/adds speaker outputs at runtime.
    /// Clean + data-driven: speakers register/unregister rather than you keeping long lists.
    /// </summary>
    public sealed class JEMusicChannel : MonoBehaviour
    {
        [Header("Music")]
        [SerializeField] private AudioClip musicClip;
        [SerializeField, Range(0f, 1f)] private float channelVolume = 1f;
        [SerializeField] private bool playOnStart = true;

        private bool _isPlaying;
        private float _playheadTime;

        private readonly List<AudioSource> _outputs = new List<AudioSource>(16);
        // Each source's own volume when it registered; the channel volume scales it.
        private readonly Dictionary<AudioSource, float> _baseVolumes = new Dictionary<AudioSource, float>(16);

        private void Start()
        {
            if (playOnStart) Play();
        }

        private void Update()
        {
            if (!_isPlaying) return;

            // Follows scaled time while the sources play at their own rate; the drift check below
            // pulls them back.
            _playheadTime += Time.deltaTime;

            // Keep all outputs aligned to the same playhead
            for (int i = 0; i < _outputs.Count; i++)
            {
                var src = _outputs[i];
                if (src == null) continue;

                // If something stopped, resume at the correct time.
                if (!src.isPlaying)
                {
                    src.clip = musicClip;
                    // Repeat wraps the playhead into the clip: a 30 s clip at playhead 75 s
                    // resumes at 15 s.
                    src.time = Mathf.Repeat(_playheadTime, musicClip.length);
                    src.Play();
                }
                else
                {
                    // Light resync (cheap + stable)
                    float target = Mathf.Repeat(_playheadTime, musicClip.length);
                    // Seeks only past 50 ms of drift, so small jitter doesn't cause a seek every
                    // frame. Near the loop point the gap reads as almost a full clip and also
                    // seeks.
                    if (Mathf.Abs(src.time - target) > 0.05f)
                    {
                        src.time = target;
                    }
                }
            }
        }

        public void RegisterSpeaker(AudioSource speakerOutput)
        {
            if (speakerOutput == null) return;
            // Duplicates are ignored. The source is forced to loop, play fully 3D and not play on
            // awake.
            if (_outputs.Contains(speakerOutput)) return;

            speakerOutput.playOnAwake = false;
            speakerOutput.loop = true;
            speakerOutput.spatialBlend = 1f;
            _outputs.Add(speakerOutput);
            _baseVolumes[speakerOutput] = speakerOutput.volume;

            if (_isPlaying && musicClip != null)
            {
                speakerOutput.clip = musicClip;
                speakerOutput.time = Mathf.Repeat(_playheadTime, musicClip.length);
                speakerOutput.volume = _baseVolumes[speakerOutput] * channelVolume;
                speakerOutput.Play();
            }
        }

        public void UnregisterSpeaker(AudioSource speakerOutput)
        {
            if (speakerOutput == null) return;
            // The source keeps playing but is no longer resynced or volume-set.
            _outputs.Remove(speakerOutput);
            _baseVolumes.Remove(speakerOutput);
            // We don't forcibly stop it (speaker decides its lifecycle).
        }

        public void Play()
        {
            if (musicClip == null)
            {
                Debug.LogWarning($"{nameof(JEMusicChannel)} has no music clip assigned.", this);
                // Without a clip the outputs can't follow the playhead, so the channel stops.
                Stop();
                return;
            }

            _isPlaying = true;

            for (int i = 0; i < _outputs.Count; i++)
            {
                var src = _outputs[i];
                if (src == null) continue;

                src.clip = musicClip;
                src.time = Mathf.Repeat(_playheadTime, musicClip.length);
                src.volume = _baseVolumes[src] * channelVolume;
                src.loop = true;
                src.Play();
            }
        }

        public void Stop()
        {
            // The playhead is kept, so a later Play resumes from the same point.
            _isPlaying = false;

            for (int i = 0; i < _outputs.Count; i++)
            {
                var src = _outputs[i];
                if (src == null) continue;
                src.Stop();
            }
        }

        public void SetVolume(float volume01)
        {
            channelVolume = Mathf.Clamp01(volume01);

            // Set once here, not every frame, so other volume changes on the outputs stay.
            for (int i = 0; i < _outputs.Count; i++)
            {
                var src = _outputs[i];
                if (src == null) continue;
                src.volume = _baseVolumes[src] * channelVolume;
            }
        }

        public void SetClip(AudioClip clip)
        {
            musicClip = clip;
            // A new clip starts from zero; if the channel is playing, every output restarts on it.
            _playheadTime = 0f;
            if (_isPlaying) Play();
        }
    }
}
