/*
 * Shows the live Pulsoid heart rate and reports calibration progress from
 * PulsoidHeartRateCalibrationController as status and countdown text. Awake fills any unassigned
 * references, OnEnable and OnDisable attach and detach the four calibration event handlers, and
 * Update rewrites the BPM text every frame. The handlers only write text, and missing text fields
 * are skipped, so any of them may be left unassigned.
 */
using VelleLia.HeartRate.Pulsoid;
using UnityEngine;
using TMPro;

namespace VelleLia.HeartRate.UI
{
    public class JEPulsoidCalibrationUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PulsoidHeartRateCalibrationController calibrationController;
        [SerializeField] private PulsoidHeartRate pulsoidHeartRate;

        [Header("Text")]
        [SerializeField] private TMP_Text heartRateText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text timerText;

        private void Awake()
        {
            // Awake runs before the first OnEnable, so a controller found here is the one
            // subscribed to; if none is found, this component subscribes to no calibration events.
            if (calibrationController == null)
            {
                calibrationController = FindAnyObjectByType<PulsoidHeartRateCalibrationController>();
            }

            if (pulsoidHeartRate == null)
            {
                pulsoidHeartRate = PulsoidHeartRate.Instance ?? FindAnyObjectByType<PulsoidHeartRate>();
            }
        }

        /// <summary>
        /// Subscribing on enable and unsubscribing on disable keeps a single set of handlers across
        /// toggles and stops events reaching a disabled panel.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToCalibrationEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromCalibrationEvents();
        }

        private void Update()
        {
            UpdateHeartRateText();
        }

        private void SubscribeToCalibrationEvents()
        {
            if (calibrationController == null)
            {
                return;
            }

            calibrationController.OnCalibrationStarted += HandleCalibrationStarted;
            calibrationController.OnCalibrationTimeUpdated += HandleCalibrationTimeUpdated;
            calibrationController.OnCalibrationCompleted += HandleCalibrationCompleted;
            calibrationController.OnCalibrationFailed += HandleCalibrationFailed;
        }

        private void UnsubscribeFromCalibrationEvents()
        {
            if (calibrationController == null)
            {
                return;
            }

            calibrationController.OnCalibrationStarted -= HandleCalibrationStarted;
            calibrationController.OnCalibrationTimeUpdated -= HandleCalibrationTimeUpdated;
            calibrationController.OnCalibrationCompleted -= HandleCalibrationCompleted;
            calibrationController.OnCalibrationFailed -= HandleCalibrationFailed;
        }

        private void BeginCalibration()
        {
            // A missing controller is reported in the status text instead of throwing.
            if (calibrationController == null)
            {
                SetStatusText("Pulsoid calibration controller not found.");
                return;
            }

            calibrationController.BeginCalibration();
        }

        private void UpdateHeartRateText()
        {
            if (heartRateText == null)
            {
                return;
            }

            if (pulsoidHeartRate == null)
            {
                // Without a source, the text shows a placeholder rather than a stale value.
                heartRateText.text = "-- BPM";
                return;
            }

            // The "0" format rounds to a whole number, e.g. 72.6 becomes "73 BPM".
            heartRateText.text = $"{pulsoidHeartRate.currentHeartRate:0} BPM";
        }

        private void HandleCalibrationStarted()
        {
            SetStatusText("Calibrating...");
        }

        private void HandleCalibrationTimeUpdated(float remainingSeconds)
        {
            if (timerText == null)
            {
                return;
            }

            // Rounded up, so 4.2 seconds left shows "5s" and any positive remainder shows at least
            // "1s".
            timerText.text = $"{Mathf.CeilToInt(remainingSeconds)}s";
        }

        private void HandleCalibrationCompleted(float baselineBpm)
        {
            SetStatusText("Calibration complete.");

            // Sets the timer to "0s" explicitly, because the rounded-up countdown does not show
            // zero while time remains.
            if (timerText != null)
            {
                timerText.text = "0s";
            }
        }

        private void HandleCalibrationFailed(string reason)
        {
            SetStatusText(GetReadableFailureReason(reason));
        }

        private string GetReadableFailureReason(string reason)
        {
            // Known failure codes become fixed messages; any other code is appended, e.g.
            // "Timeout" gives "Calibration failed: Timeout".
            switch (reason)
            {
                case "MissingHeartRateHistory":
                    return "Pulsoid heart rate history was not found.";

                case "MissingPulsoidHeartRate":
                    return "Pulsoid heart rate source was not found.";

                case "NotEnoughSamples":
                    return "Not enough heart rate samples. Try calibrating again.";

                default:
                    return "Calibration failed: " + reason;
            }
        }

        private void SetStatusText(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
        }

        private void SetPanel(GameObject panel, bool active)
        {
            if (panel != null)
            {
                panel.SetActive(active);
            }
        }
    }
}
