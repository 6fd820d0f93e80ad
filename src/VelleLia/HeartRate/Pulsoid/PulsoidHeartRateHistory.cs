using System.Collections.Generic;
using UnityEngine;
using VelleLia.HeartRate.Ant;

namespace VelleLia.HeartRate.Pulsoid
{
    /// <summary>
    /// Keeps the Pulsoid readings with their time and the calibrated baseline. Only the first
    /// instance survives and persists across scene loads.
    /// </summary>
    public class PulsoidHeartRateHistory : MonoBehaviour
    {
        [Header("History")]
        [SerializeField]
        private List<AntHeartRateSample> heartRateHistory = new List<AntHeartRateSample>();

        [Header("Baseline")]
        [SerializeField]
        private float baselineHeartRate;

        public static PulsoidHeartRateHistory Instance { get; private set; }

        public IReadOnlyList<AntHeartRateSample> History => heartRateHistory;

        public float BaselineHeartRate => baselineHeartRate;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Adds a reading with its Unix time in milliseconds; non-positive rates are dropped.
        /// </summary>
        public void AddEntry(float heartRateBpm, long timestampMs)
        {
            if (heartRateBpm <= 0f)
            {
                return;
            }

            heartRateHistory.Add(new AntHeartRateSample(heartRateBpm, timestampMs));
        }

        public void SetBaseline(float bpm)
        {
            baselineHeartRate = Mathf.Max(0f, bpm);
        }
    }
}
