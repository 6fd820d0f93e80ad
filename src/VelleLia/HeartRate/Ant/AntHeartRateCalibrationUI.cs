/*
 * Shows a calibration controller's state in three optional text fields. It subscribes to the
 * controller's events while enabled and rewrites the countdown, BPM and status text in each
 * handler. It also exposes button methods that forward start and cancel requests. Every text field
 * is null-checked, so any of them can be left unassigned.
 */
using Mathf = UnityEngine.Mathf;
using UnityEngine;
using TMPro;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// Simple UI helper that listens to the calibration controller
    /// and shows its countdown, BPM and status messages.
    /// </summary>
    public class AntHeartRateCalibrationUI : MonoBehaviour
    {
        [Header("Core Reference")]
        [SerializeField] private AntHeartRateCalibrationController calibrationController;

        [Header("UI References")]
        [SerializeField] private TMP_Text countdownText;
        [SerializeField] private TMP_Text bpmText;
        [SerializeField] private TMP_Text infoText;

        [Header("Messages")]
        [SerializeField] private string idleMessage = "Press start to calibrate your resting heart rate.";
        [SerializeField] private string duringCalibrationMessage = "Sit still and relax while we measure your baseline.";
        [SerializeField] private string completedMessageTemplate = "Calibration complete. Baseline set to {0:0} BPM.";
        [SerializeField] private string failedMessage = "Calibration failed (no valid samples). Please try again.";
        [SerializeField] private string cancelledMessage = "Calibration cancelled.";

        /// <summary>
        /// The controller is resolved here so it is ready for OnEnable, which Unity calls right
        /// after Awake on the same object; without a controller nothing subscribes and the buttons
        /// do nothing.
        /// </summary>
        private void Awake()
        {
            if (calibrationController == null)
            {
                calibrationController = FindObjectOfType<AntHeartRateCalibrationController>();
            }
        }

        private void Start()
        {
            // The idle message is set only when no calibration is running. The controller may
            // auto-start in its own Start before this one runs, and overwriting then would replace
            // the message set by HandleCalibrationStarted.
            if (infoText != null && (calibrationController == null || !calibrationController.IsCalibrating))
            {
                infoText.text = idleMessage;
            }
        }

        private void OnEnable()
        {
            if (calibrationController == null)
            {
                return;
            }

            calibrationController.OnCalibrationStarted += HandleCalibrationStarted;
            calibrationController.OnCalibrationProgress += HandleCalibrationProgress;
            calibrationController.OnCalibrationCompleted += HandleCalibrationCompleted;
            calibrationController.OnCalibrationFailedNoSamples += HandleCalibrationFailedNoSamples;
            calibrationController.OnCalibrationCancelled += HandleCalibrationCancelled;
        }

        /// <summary>
        /// Removes exactly the handlers added in OnEnable, so disabling and re-enabling never
        /// stacks duplicate subscriptions.
        /// </summary>
        private void OnDisable()
        {
            if (calibrationController == null)
            {
                return;
            }

            calibrationController.OnCalibrationStarted -= HandleCalibrationStarted;
            calibrationController.OnCalibrationProgress -= HandleCalibrationProgress;
            calibrationController.OnCalibrationCompleted -= HandleCalibrationCompleted;
            calibrationController.OnCalibrationFailedNoSamples -= HandleCalibrationFailedNoSamples;
            calibrationController.OnCalibrationCancelled -= HandleCalibrationCancelled;
        }

        private void HandleCalibrationStarted()
        {
            if (infoText != null)
            {
                infoText.text = duringCalibrationMessage;
            }

            if (countdownText != null)
            {
                // Rounds the configured duration up, so 14.2 seconds shows as 15.
                countdownText.text = Mathf.Ceil(calibrationController.CalibrationDurationSeconds).ToString("0");
            }
        }

        private void HandleCalibrationProgress(float remainingSeconds, float bpm)
        {
            if (countdownText != null)
            {
                // Also rounds up, so 0.3 seconds left still shows 1; the countdown shows "Done" or
                // dashes instead of 0 when it ends.
                countdownText.text = Mathf.Ceil(Mathf.Max(remainingSeconds, 0f)).ToString("0");
            }

            if (bpmText != null)
            {
                // A BPM of 0 or below is the controller's no-reading value and shows as dashes;
                // otherwise the value is rounded, so 72.6 shows as 73 BPM.
                bpmText.text = bpm > 0f
                    ? $"{bpm:0} BPM"
                    : "-- BPM";
            }
        }

        private void HandleCalibrationCompleted(float baselineBpm)
        {
            if (infoText != null)
            {
                // The baseline is format argument 0; with the default template, 71.6 appears as 72
                // BPM.
                infoText.text = string.Format(completedMessageTemplate, baselineBpm);
            }

            // The controller loads the next scene after its delay, as its settings say.
            if (countdownText != null)
            {
                countdownText.text = "Done";
            }

        }

        private void HandleCalibrationFailedNoSamples()
        {
            if (infoText != null)
            {
                infoText.text = failedMessage;
            }

            if (countdownText != null)
            {
                // Dashes mark that no countdown is running after a failure.
                countdownText.text = "--";
            }
        }

        private void HandleCalibrationCancelled()
        {
            if (infoText != null)
            {
                infoText.text = cancelledMessage;
            }

            if (countdownText != null)
            {
                countdownText.text = "--";
            }
        }
        /// <summary>
        /// Public so it can be wired to a UI button; the controller ignores the request while
        /// calibrating or without a connected source.
        /// </summary>
        public void OnStartCalibrationClicked()
        {

            if (calibrationController == null)
            {
                return;
            }

            calibrationController.StartCalibration();
        }

        public void OnCancelCalibrationClicked()
        {
            if (calibrationController == null)
            {
                return;
            }

            calibrationController.CancelCalibration();
        }
    }
}
