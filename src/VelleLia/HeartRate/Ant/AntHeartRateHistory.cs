using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// Central brain for heart rate tracking:
    /// - stores BPM history over time,
    /// - computes baseline/min/max,
    /// - classifies fear state,
    /// - and can serialize the entire history to JSON.
    /// </summary>
    public class AntHeartRateHistory : MonoBehaviour
    {
        [Header("History Settings")]
        [SerializeField]
        private int historyLimit = 300;

        [SerializeField]
        private List<AntHeartRateSample> heartRateHistory = new List<AntHeartRateSample>();

        [Header("Tracking")]
        [Tooltip("If true, tracking (and thus history recording) starts enabled at runtime.")]
        [SerializeField]
        private bool trackingEnabledAtStart = true;

        [Header("Baseline & Stats (read-only, exposed for debugging)")]
        [SerializeField]
        private float baselineHeartRate;

        [SerializeField]
        private float restingHeartRate;

        [SerializeField]
        private float minHeartRate;

        [SerializeField]
        private float maxHeartRate;

        /// <summary>
        /// Public and serialized, so it can also be changed in the inspector or by other code
        /// without going through SetTracking.
        /// </summary>
        [SerializeField]
        public bool isTracking;

        /// <summary>
        /// The thresholds must ascend (calm &lt; low &lt; medium &lt; high &lt; panic), because
        /// EvaluateFearState checks them in order and returns on the first match.
        /// </summary>
        [Header("Fear Thresholds (multipliers of baseline)")]
        [Tooltip("< baseline * CalmThreshold → Calm; each fear state starts at its own multiplier. Usually 1.0f.")]
        [SerializeField]
        private float calmThreshold = 1.0f;

        [SerializeField]
        private float lowFearMultiplier = 1.05f;

        [SerializeField]
        private float mediumFearMultiplier = 1.20f;

        [SerializeField]
        private float highFearMultiplier = 1.40f;

        [SerializeField]
        private float panicFearMultiplier = 1.70f;

        [Header("Startle Detection")]
        [SerializeField]
        private bool enableStartleDetection = true;

        [SerializeField]
        private float startleDeltaBpm = 15f;

        [SerializeField]
        private float startleTimeWindowSeconds = 2f;

        #region Enums
        public enum FearState
        {
            Calm,
            Low,
            Medium,
            High,
            Panic
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Only the first instance survives and persists across scene loads. Later ones destroy
        /// their whole GameObject in Awake.
        /// </summary>
        public static AntHeartRateHistory Instance { get; private set; }

        public IReadOnlyList<AntHeartRateSample> History => heartRateHistory;

        public float BaselineHeartRate => baselineHeartRate;
        public float RestingHeartRate => restingHeartRate;
        public float MinHeartRate => minHeartRate;
        public float MaxHeartRate => maxHeartRate;

        public FearState CurrentFearState => currentFearState;

        /// <summary>
        /// True if startle detection is enabled and we detected a startle recently.
        /// Uses Time.unscaledTime for stability.
        /// </summary>
        public bool StartleRecentlyDetected =>
            enableStartleDetection && (Time.unscaledTime - lastStartleUnityTime <= startleTimeWindowSeconds);

        public bool IsTracking => isTracking;
        #endregion

        #region Private State
        private FearState currentFearState;

        private AntHeartRateSample lastSample;
        private float lastSampleUnityTime;
        // Starts far in the past, so no startle counts as recent before the first one.
        private float lastStartleUnityTime = float.NegativeInfinity;
        private bool lastSampleWasStartle;
        #endregion

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Honor inspector start state while allowing API to control it later.
            isTracking = trackingEnabledAtStart;
        }

        #region Public API
        /// <summary>
        /// Turns on heart-rate recording and classification.
        /// </summary>
        public void StartTracking()
        {
            SetTracking(true);
        }

        /// <summary>
        /// Turns off heart-rate recording and classification.
        /// </summary>
        public void StopTracking()
        {
            SetTracking(false);
        }

        /// <summary>
        /// Enables or disables tracking explicitly.
        /// </summary>
        public void SetTracking(bool enabled)
        {
            isTracking = enabled;
        }

        /// <summary>
        /// Adds a new BPM entry (heart rate) into history and recalculates stats/fear state.
        /// Uses current time in Unix milliseconds.
        /// </summary>
        public void AddEntry(float heartRateBpm)
        {
            if (!isTracking)
            {
                return;
            }

            if (heartRateBpm <= 0f)
            {
                return;
            }

            long unixNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var sample = new AntHeartRateSample(heartRateBpm, unixNowMs);
            AddEntry(sample);
        }

        /// <summary>
        /// Adds a sample directly (useful when a source supplies its own timestamp).
        /// </summary>
        public void AddEntry(AntHeartRateSample sample)
        {
            if (!isTracking || sample == null)
            {
                return;
            }

            // Samples are appended without sorting, so order follows the calls, not timestamps.
            heartRateHistory.Add(sample);

            // Enforce history limit (circular buffer behaviour)
            if (heartRateHistory.Count > historyLimit)
            {
                int excess = heartRateHistory.Count - historyLimit;
                heartRateHistory.RemoveRange(0, excess);
            }

            // Startle detection (compares against the previous sample)
            DetectStartle(sample);

            // Recalculate basic stats whenever a new sample comes in
            UpdateStatsWithSample(sample);

            // Update fear state
            currentFearState = EvaluateFearState(sample.heartRate);
        }

        /// <summary>
        /// Sets or overrides the baseline HR manually (e.g. after calibration).
        /// </summary>
        public void SetBaseline(float bpm)
        {
            // Negatives clamp to 0, which makes EvaluateFearState fall back to the resting or
            // average rate.
            baselineHeartRate = Mathf.Max(0f, bpm);

            // Recompute fear state for the latest sample with new baseline
            if (heartRateHistory.Count > 0)
            {
                var last = heartRateHistory[heartRateHistory.Count - 1];
                currentFearState = EvaluateFearState(last.heartRate);
            }
        }

        /// <summary>
        /// Recomputes min/max/resting stats from the full history.
        /// </summary>
        public void RecalculateStats()
        {
            if (heartRateHistory.Count == 0)
            {
                restingHeartRate = 0f;
                minHeartRate = 0f;
                maxHeartRate = 0f;
                return;
            }

            minHeartRate = heartRateHistory.Min(s => s.heartRate);
            maxHeartRate = heartRateHistory.Max(s => s.heartRate);

            // Resting HR: use the lower 25th percentile as "resting".
            var sorted = heartRateHistory.Select(s => s.heartRate).OrderBy(v => v).ToList();
            // Clamped so one sample gives index 0. For example, 10 samples give floor(2.5) = 2,
            // the third lowest.
            int quarterIndex = Mathf.Clamp(Mathf.FloorToInt(sorted.Count * 0.25f), 0, sorted.Count - 1);
            restingHeartRate = sorted[quarterIndex];
        }

        /// <summary>
        /// Completely serializes the history (samples + metadata) into a JSON string.
        /// </summary>
        /// <param name="prettyPrint">When true, produces pretty-printed JSON.</param>
        public string ExportHistoryAsJson(bool prettyPrint = true)
        {
            var export = new AntHeartRateHistoryExport
            {
                samples = new List<AntHeartRateSample>(heartRateHistory),
                baselineHeartRate = baselineHeartRate,
                restingHeartRate = restingHeartRate,
                minHeartRate = minHeartRate,
                maxHeartRate = maxHeartRate
            };

            return JsonUtility.ToJson(export, prettyPrint);
        }

        /// <summary>
        /// Dev/test helper: returns the fear state that a specific BPM would map to
        /// using the current baseline configuration, without touching the history.
        /// </summary>
        public FearState GetFearStateForBpm(float bpm)
        {
            // Zero or negative input means "use the latest sample". With empty history,
            // EvaluateFearState then returns Calm.
            if (bpm <= 0f && heartRateHistory.Count > 0)
            {
                bpm = heartRateHistory[heartRateHistory.Count - 1].heartRate;
            }

            return EvaluateFearState(bpm);
        }

        #endregion

        #region Stats & Detection

        private void UpdateStatsWithSample(AntHeartRateSample sample)
        {
            // Min / max
            if (heartRateHistory.Count == 1)
            {
                minHeartRate = sample.heartRate;
                maxHeartRate = sample.heartRate;
                restingHeartRate = sample.heartRate;
            }
            else
            {
                if (sample.heartRate < minHeartRate || minHeartRate <= 0f)
                {
                    minHeartRate = sample.heartRate;
                }

                if (sample.heartRate > maxHeartRate)
                {
                    maxHeartRate = sample.heartRate;
                }

                // Resting approximated by a running low-end average:
                // nudge restingHeartRate slightly toward new lower HR when we see it.
                if (restingHeartRate <= 0f)
                {
                    restingHeartRate = sample.heartRate;
                }
                else
                {
                    // Falls fast and rises slow: 20% toward lower readings, 5% toward higher ones.
                    // For example, resting 70 with sample 60 gives 68; with sample 80 it gives
                    // 70.5.
                    float weight = (sample.heartRate < restingHeartRate) ? 0.2f : 0.05f;
                    restingHeartRate = Mathf.Lerp(restingHeartRate, sample.heartRate, weight);
                }
            }

            lastSample = sample;
            lastSampleUnityTime = Time.unscaledTime;
        }

        private void DetectStartle(AntHeartRateSample newSample)
        {
            if (!enableStartleDetection || lastSample == null)
            {
                lastSampleWasStartle = false;
                return;
            }

            // Uses sample timestamps, not Unity time, so samples added with their own timestamps
            // are judged by them. A zero or negative gap never counts as a startle.
            float dtSeconds = (newSample.timestampMs - lastSample.timestampMs) / 1000f;
            float deltaBpm = newSample.heartRate - lastSample.heartRate;

            // Only rises count. A drop of any size is never a startle.
            bool isStartle = dtSeconds > 0f
                             && dtSeconds <= startleTimeWindowSeconds
                             && deltaBpm >= startleDeltaBpm;

            lastSampleWasStartle = isStartle;

            if (isStartle)
            {
                lastStartleUnityTime = Time.unscaledTime;
            }
        }

        private FearState EvaluateFearState(float bpm)
        {
            if (bpm <= 0f)
            {
                return FearState.Calm;
            }

            float baseline = baselineHeartRate;
            if (baseline <= 0f)
            {
                // Fallback baseline = resting HR or overall average
                if (restingHeartRate > 0f)
                {
                    baseline = restingHeartRate;
                }
                else if (heartRateHistory.Count > 0)
                {
                    baseline = heartRateHistory.Average(s => s.heartRate);
                }
                else
                {
                    // With no history, the sample is its own baseline, giving ratio 1, which falls
                    // in Calm under the default thresholds.
                    baseline = bpm;
                }
            }

            // The baseline is floored at 1 to avoid division by zero. For example, 84 over a
            // baseline of 70 gives 1.2, which is Medium, since each state starts at its multiplier.
            float ratio = bpm / Mathf.Max(baseline, 1f);

            if (ratio < calmThreshold)
            {
                return FearState.Calm;
            }

            if (ratio < lowFearMultiplier)
            {
                return FearState.Calm;
            }

            if (ratio < mediumFearMultiplier)
            {
                return FearState.Low;
            }

            if (ratio < highFearMultiplier)
            {
                return FearState.Medium;
            }

            if (ratio < panicFearMultiplier)
            {
                return FearState.High;
            }

            return FearState.Panic;
        }

        #endregion
    }
}
