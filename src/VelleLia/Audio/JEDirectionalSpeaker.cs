/*
 * Scales an AudioSource's volume by whether a listener lies inside a cone around this object's
 * forward axis. Awake records the source's volume as the base. Each LateUpdate finds a listener,
 * picks full volume inside the cone or the rear multiplier outside it, eases toward that value and
 * writes base times multiplier to the source. SetBaseVolume replaces the base from the next frame.
 */
using UnityEngine;

namespace VelleLia.Audio
{
    [DisallowMultipleComponent]
    public sealed class JEDirectionalSpeaker : MonoBehaviour
    {
        [Header("Listener")]
        [SerializeField, Tooltip("If null, uses AudioListener from Camera.main if possible.")]
        private Transform listenerOverride;

        [Header("References")]
        [SerializeField] private AudioSource source;

        [Header("Cone")]
        [SerializeField, Range(1f, 360f), Tooltip("Full cone angle in degrees (e.g., 90 means 45 degrees left/right).")]
        private float coneAngle = 120f;

        [SerializeField, Range(0f, 1f), Tooltip("Volume multiplier when listener is outside the cone / behind.")]
        private float rearVolumeMultiplier = 0.15f;

        [SerializeField, Range(1f, 30f), Tooltip("How quickly the volume reacts to direction changes.")]
        private float smoothing = 12f;

        private float _baseVolume;
        private float _currentMultiplier = 1f;

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, so the AudioSource
        /// on the same object is filled in ahead of time.
        /// </summary>
        private void Reset()
        {
            source = GetComponent<AudioSource>();
        }

        private void Awake()
        {
            if (source == null) source = GetComponent<AudioSource>();
            if (source == null)
            {
                Debug.LogError($"{nameof(JEDirectionalSpeaker)} needs an AudioSource on the same GameObject.", this);
                enabled = false;
                return;
            }

            // Capture base volume AFTER inspector is applied.
            _baseVolume = source.volume;
        }

        private void LateUpdate()
        {
            Transform t = listenerOverride;

            // Auto-find listener if not assigned
            if (t == null)
            {
                if (Camera.main != null) t = Camera.main.transform;
                else if (!AudioListener.pause)
                {
                    // Fallback: first AudioListener in scene
                    var al = FindFirstObjectByType<AudioListener>();
                    if (al != null) t = al.transform;
                }
            }

            if (t == null) return;

            Vector3 toListener = (t.position - transform.position);
            // Within 0.01 units the direction is undefined, so the frame is skipped and the volume
            // keeps its last value.
            if (toListener.sqrMagnitude < 0.0001f) return;

            toListener.Normalize();

            // The clamp keeps float error in the dot product inside the domain of Acos, so the
            // angle runs from 0 to 180 degrees. With coneAngle 120 (halfCone 60), a listener 90
            // degrees off-axis gets rearVolumeMultiplier. With coneAngle 360, every direction
            // stays at full volume.
            float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(transform.forward, toListener), -1f, 1f)) * Mathf.Rad2Deg;
            float halfCone = coneAngle * 0.5f;

            // Desired multiplier
            float desired = (angle <= halfCone) ? 1f : rearVolumeMultiplier;

            // Smooth
            _currentMultiplier = Mathf.Lerp(_currentMultiplier, desired, 1f - Mathf.Exp(-smoothing * Time.deltaTime));

            source.volume = _baseVolume * _currentMultiplier;
        }

        public void SetBaseVolume(float volume)
        {
            _baseVolume = Mathf.Max(0f, volume);
        }
    }
}
