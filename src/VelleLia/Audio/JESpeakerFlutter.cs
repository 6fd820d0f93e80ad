/*
 * Wobbles an AudioSource's volume around the value it had at Awake. A sine of time gives a
 * multiplier between 1 - flutterAmount and 1 + flutterAmount, which is 0.96 to 1.04 by default.
 */
using UnityEngine;

namespace VelleLia.Audio
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class JESpeakerFlutter : MonoBehaviour
    {
        [SerializeField] private float flutterAmount = 0.04f;
        [SerializeField] private float flutterSpeed = 1.2f;

        AudioSource _source;
        float _baseVolume;

        private void Awake()
        {
            _source = GetComponent<AudioSource>();
            _baseVolume = _source.volume;
        }

        private void Update()
        {
            float flutter = Mathf.Sin(Time.time * flutterSpeed) * flutterAmount;
            _source.volume = _baseVolume * (1f + flutter);
        }
    }
}
