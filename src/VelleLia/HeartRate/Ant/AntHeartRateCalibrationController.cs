/*
 * Runs a timed calibration: it reads the source manager's BPM once per frame, keeps readings that
 * pass a spike filter, and hands their average to the manager as the new baseline.
 * StartCalibration checks the source, starts tracking and launches the coroutine. The coroutine
 * alone sets the calibrating flag, raises the progress and result events, stops tracking and, when
 * configured, loads the next scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// Handles short heart-rate calibration phase:
    /// - starts tracking and collects BPM samples for N seconds,
    /// - computes baseline (average),
    /// - pushes it to the heart-rate source manager,
    /// - and can optionally load the game scene afterwards.
    /// </summary>
    public class AntHeartRateCalibrationController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private HeartRateSourceManager sourceManager;
        /// <summary>
        /// Passed to SceneManager.LoadScene after a successful calibration; a null, empty or
        /// whitespace value skips loading.
        /// </summary>
        [SerializeField] private string sceneToLoad;

        [Header("Calibration Settings")]
        [SerializeField] private float calibrationDurationSeconds = 15f;
        [SerializeField] private bool rejectObviousSpikes = true;
        /// <summary>
        /// A reading is dropped when it differs from the last accepted reading by this many BPM or
        /// more; with 25, a jump from 70 to 95 is rejected and 70 to 94 is kept.
        /// </summary>
        [SerializeField] private float spikeThresholdBpm = 25f;

        [Header("Flow")]
        [SerializeField] private bool autoStartCalibration = true;

        [Header("Scene Transition")]
        [SerializeField] private bool loadSceneOnCalibrationComplete = true;
        [SerializeField] private float sceneLoadDelay = 1f;

        #region Events
        /// <summary>Calibration started.</summary>
        public event Action OnCalibrationStarted;

        /// <summary>
        /// Reports progress: remaining seconds and latest measured BPM (0 if none).
        /// </summary>
        public event Action<float, float> OnCalibrationProgress;

        /// <summary>
        /// Calibration completed successfully; reports the computed baseline BPM.
        /// </summary>
        public event Action<float> OnCalibrationCompleted;

        /// <summary>
        /// Calibration failed due to no valid samples.
        /// </summary>
        public event Action OnCalibrationFailedNoSamples;

        /// <summary>
        /// Calibration was cancelled before completion.
        /// </summary>
        public event Action OnCalibrationCancelled;
        #endregion

        #region Public Properties
        public bool IsCalibrating => isCalibrating;
        public float CalibrationDurationSeconds
        {
            get => calibrationDurationSeconds;
            // Clamps at 0.1, so a set value of 0 or below still runs at least one frame. The
            // serialized field is not clamped, and 0 there skips the loop entirely, which reports
            // no samples.
            set => calibrationDurationSeconds = Mathf.Max(0.1f, value);
        }
        #endregion

        #region Private State
        /// <summary>
        /// True from the coroutine's first step until it finishes or is cancelled; both public
        /// methods use it to ignore repeat calls.
        /// </summary>
        private bool isCalibrating;
        private Coroutine calibrationRoutine;
        #endregion

        private void Awake()
        {
            if (sourceManager == null)
            {
                // Prefer the singleton instance if available, fallback to scene search
                sourceManager = HeartRateSourceManager.Instance;
                if (sourceManager == null)
                {
                    sourceManager = FindAnyObjectByType<HeartRateSourceManager>();
                }
            }
        }

        /// <summary>
        /// With no manager or no connected source, this attempt does nothing, and StartCalibration
        /// must be called again later.
        /// </summary>
        private void Start()
        {
            if (autoStartCalibration)
            {
                StartCalibration();
            }
        }

        #region Public API

        public void StartCalibration()
        {
            if (isCalibrating)
            {
                return;
            }

            if (sourceManager == null)
            {
                return;
            }

            if (!sourceManager.IsConnected)
            {
                // Don't start calibration if we don't even have a source
                return;
            }

            if (calibrationRoutine != null)
            {
                StopCoroutine(calibrationRoutine);
            }

            // Tracking starts before the coroutine so its first CurrentBpm read sees a running
            // source. StartCoroutine runs the coroutine up to its first yield at once, so the
            // started event and the first progress report fire before this returns.
            sourceManager.StartTracking();
            calibrationRoutine = StartCoroutine(CalibrationCoroutine());
        }

        public void CancelCalibration()
        {
            if (!isCalibrating)
            {
                return;
            }

            if (calibrationRoutine != null)
            {
                StopCoroutine(calibrationRoutine);
            }

            // The handle and flag are cleared before the cancelled event, so a handler can call
            // StartCalibration again right away.
            calibrationRoutine = null;
            isCalibrating = false;
            sourceManager?.StopTracking();
            OnCalibrationCancelled?.Invoke();
        }

        #endregion

        #region Calibration Logic

        /// <summary>
        /// Each loop pass is one frame, so the number of samples grows with frame rate as well as
        /// duration.
        /// </summary>
        private IEnumerator CalibrationCoroutine()
        {
            isCalibrating = true;
            OnCalibrationStarted?.Invoke();

            var samples = new List<float>();
            float remaining = calibrationDurationSeconds;

            // -1 means nothing accepted yet, which keeps the spike check off until the first
            // positive reading is kept.
            float lastSample = -1f;

            while (remaining > 0f)
            {
                // A reading of 0 or below counts as no data; it is still reported as progress but
                // never sampled.
                float currentBpm = sourceManager.CurrentBpm;

                OnCalibrationProgress?.Invoke(Mathf.Max(remaining, 0f), currentBpm);

                if (currentBpm > 0f)
                {
                    bool acceptSample = true;

                    // Compared with the last accepted reading, not the last raw one, so a rejected
                    // spike leaves the reference unchanged.
                    if (rejectObviousSpikes && lastSample > 0f)
                    {
                        float delta = Mathf.Abs(currentBpm - lastSample);
                        if (delta >= spikeThresholdBpm)
                        {
                            // The sensor likely dropped a beat or double-counted; skip this sample.
                            acceptSample = false;
                        }
                    }

                    if (acceptSample)
                    {
                        samples.Add(currentBpm);
                        lastSample = currentBpm;
                    }
                }

                // Decremented after the report, so the first progress event carries the full
                // duration.
                remaining -= Time.deltaTime;
                yield return null;
            }

            // Cleared before the result events and the scene delay, so CancelCalibration is
            // ignored from here on, including during the wait.
            isCalibrating = false;
            calibrationRoutine = null;

            sourceManager.StopTracking();

            if (samples.Count == 0)
            {
                OnCalibrationFailedNoSamples?.Invoke();
                yield break;
            }

            // Plain mean of the kept readings: 70, 72 and 77 give 73.
            float baselineBpm = samples.Average();

            sourceManager.SetBaseline(baselineBpm);

            OnCalibrationCompleted?.Invoke(baselineBpm);

            if (loadSceneOnCalibrationComplete && !string.IsNullOrWhiteSpace(sceneToLoad))
            {
                yield return new WaitForSeconds(sceneLoadDelay);
                SceneManager.LoadScene(sceneToLoad);
            }
        }

        #endregion
    }
}
