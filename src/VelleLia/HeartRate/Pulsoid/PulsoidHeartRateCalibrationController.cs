/*
 * Runs a timed Pulsoid calibration and reports its progress through events. BeginCalibration
 * resolves the history and Pulsoid components, fails through OnCalibrationFailed if either is
 * missing, asks the source manager to start tracking and starts the coroutine. The coroutine
 * counts down while raising OnCalibrationTimeUpdated each frame, then uses only history entries
 * added during the window, or fails when fewer than minimumSamples arrived.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace VelleLia.HeartRate.Pulsoid
{
    /// <summary>
    /// Measures the Pulsoid baseline: starts tracking, counts down in scaled time, then averages
    /// the readings recorded during the window and sets the baseline on the history and the
    /// heart-rate source manager.
    /// </summary>
    public class PulsoidHeartRateCalibrationController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private HeartRateSourceManager sourceManager;
        [SerializeField] private PulsoidHeartRateHistory heartRateHistory;
        [SerializeField] private PulsoidHeartRate pulsoidHeartRate;

        [Header("Calibration Settings")]
        [SerializeField] private float calibrationDurationSeconds = 15f;
        /// <summary>
        /// Fewer new readings than this in the window fail it with NotEnoughSamples.
        /// </summary>
        [SerializeField] private int minimumSamples = 3;

        #region Events
        public event Action OnCalibrationStarted;

        /// <summary>Reports the seconds left in the window.</summary>
        public event Action<float> OnCalibrationTimeUpdated;

        /// <summary>Reports the baseline BPM.</summary>
        public event Action<float> OnCalibrationCompleted;

        /// <summary>
        /// Reports the reason: MissingHeartRateHistory, MissingPulsoidHeartRate or
        /// NotEnoughSamples.
        /// </summary>
        public event Action<string> OnCalibrationFailed;
        #endregion

        #region Public Properties
        public bool IsCalibrating => isCalibrating;
        public bool CalibrationCompleted => calibrationCompleted;
        public float CalibrationDurationSeconds => calibrationDurationSeconds;
        #endregion

        private bool isCalibrating;
        private bool calibrationCompleted;

        private void Awake()
        {
            // Only filled when not assigned in the inspector; the static Instance is preferred
            // over a scene search.
            if (sourceManager == null)
            {
                sourceManager = HeartRateSourceManager.Instance != null
                    ? HeartRateSourceManager.Instance
                    : FindAnyObjectByType<HeartRateSourceManager>();
            }
        }

        /// <summary>
        /// Called by the start button. Does nothing while a calibration runs.
        /// </summary>
        public void BeginCalibration()
        {
            if (isCalibrating)
            {
                return;
            }

            // These lookups run on each press, not in Awake, so an instance that appears after
            // this component woke is still found.
            if (heartRateHistory == null)
            {
                heartRateHistory = PulsoidHeartRateHistory.Instance != null
                    ? PulsoidHeartRateHistory.Instance
                    : FindAnyObjectByType<PulsoidHeartRateHistory>();
            }

            if (pulsoidHeartRate == null)
            {
                pulsoidHeartRate = PulsoidHeartRate.Instance != null
                    ? PulsoidHeartRate.Instance
                    : FindAnyObjectByType<PulsoidHeartRate>();
            }

            // History is checked first, so when both are missing the reason is
            // MissingHeartRateHistory.
            if (heartRateHistory == null)
            {
                OnCalibrationFailed?.Invoke("MissingHeartRateHistory");
                return;
            }

            if (pulsoidHeartRate == null)
            {
                OnCalibrationFailed?.Invoke("MissingPulsoidHeartRate");
                return;
            }

            // A missing source manager does not stop calibration; readings are then recorded only
            // if tracking was already on.
            if (sourceManager != null)
            {
                sourceManager.StartTracking();
            }

            StartCoroutine(CalibrationCoroutine());
        }

        private IEnumerator CalibrationCoroutine()
        {
            // StartCoroutine runs this body up to its first yield at once, so the flag is set
            // before BeginCalibration returns and a second press is ignored.
            isCalibrating = true;
            calibrationCompleted = false;
            OnCalibrationStarted?.Invoke();

            // Readings recorded from here on belong to this window.
            int firstReading = heartRateHistory.History.Count;
            float remaining = calibrationDurationSeconds;

            // The first update reports the full duration and the last a value above zero;
            // Time.deltaTime is scaled, so at a time scale of 0 the window never ends.
            while (remaining > 0f)
            {
                OnCalibrationTimeUpdated?.Invoke(remaining);
                yield return null;
                remaining -= Time.deltaTime;
            }

            // Cleared before the sample check, so a failed window also allows a new start.
            isCalibrating = false;

            // The history only ever appends, so skipping the earlier count leaves exactly the
            // readings of this window.
            var readings = heartRateHistory.History
                .Skip(firstReading)
                .Select(s => s.heartRate)
                .ToList();

            if (readings.Count < minimumSamples)
            {
                OnCalibrationFailed?.Invoke("NotEnoughSamples");
                yield break;
            }

            // The baseline is the plain mean, so readings 70, 72 and 74 give 72.
            float baselineBpm = readings.Average();

            // AddEntry keeps only positive readings, so this mean is positive and SetBaseline's
            // clamp at 0 does not change it.
            heartRateHistory.SetBaseline(baselineBpm);

            if (sourceManager != null)
            {
                sourceManager.SetBaseline(baselineBpm);
            }

            calibrationCompleted = true;
            OnCalibrationCompleted?.Invoke(baselineBpm);
        }
    }
}
