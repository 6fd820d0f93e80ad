/*
 * Connects a group of AudioSources to one JEMusicChannel. At Awake it fills an empty output list
 * from this object and its children, drops null entries, optionally scales each source's volume by
 * the group multiplier, and registers each source with the channel. OnDestroy unregisters the same
 * list and leaves the sources' playback as it is.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelleLia.Audio
{
    public sealed class JESpeakerLink : MonoBehaviour
    {
        [Header("Link")]
        [SerializeField] private JEMusicChannel channel;

        [Header("Outputs")]
        [SerializeField, Tooltip("If empty, will auto-find AudioSources in children.")]
        private List<AudioSource> outputs = new List<AudioSource>(8);

        [Header("Per-Group Tuning")]
        [SerializeField, Range(0f, 1f)] private float groupVolumeMultiplier = 1f;
        [SerializeField, Tooltip("If true, will apply groupVolumeMultiplier to each output's base volume at Awake.")]
        private bool bakeGroupVolumeIntoOutputs = true;

        private void Reset()
        {
            AutoFindOutputs();
        }

        private void Awake()
        {
            // Without a channel nothing is found or registered, and OnDestroy then does nothing
            // either.
            if (channel == null)
            {
                Debug.LogWarning($"{nameof(JESpeakerLink)} has no channel assigned.", this);
                return;
            }

            if (outputs == null || outputs.Count == 0)
                AutoFindOutputs();

            // Remove nulls, apply per-group volume and register with channel
            for (int i = outputs.Count - 1; i >= 0; i--)
            {
                var src = outputs[i];
                if (src == null)
                {
                    outputs.RemoveAt(i);
                    continue;
                }

                // The scaled volume is what the channel records as this source's base. A volume of
                // 0.8 with a multiplier of 0.5 registers as 0.4, and later channel volumes scale
                // that.
                if (bakeGroupVolumeIntoOutputs)
                {
                    src.volume *= groupVolumeMultiplier;
                }

                channel.RegisterSpeaker(src);
            }
        }

        private void OnDestroy()
        {
            if (channel == null || outputs == null) return;

            for (int i = 0; i < outputs.Count; i++)
            {
                var src = outputs[i];
                if (src == null) continue;
                channel.UnregisterSpeaker(src);
            }
        }

        private void AutoFindOutputs()
        {
            outputs.Clear();
            // The true argument includes inactive children, so disabled speakers are captured as
            // well.
            GetComponentsInChildren(true, outputs); // AudioSources
            // If your speaker uses multiple AudioSources, we capture them all.
            // Remove nulls just in case.
            for (int i = outputs.Count - 1; i >= 0; i--)
            {
                if (outputs[i] == null) outputs.RemoveAt(i);
            }
        }
    }
}
