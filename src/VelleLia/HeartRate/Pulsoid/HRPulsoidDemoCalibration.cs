/*
 * Drives a calibration screen for the Pulsoid heart-rate baseline by listening to the calibration
 * controller's events. It shows status, a countdown, the baseline result and error messages as
 * on-screen text. References not set in the inspector are resolved in Awake, before OnEnable
 * subscribes to the controller. While calibration runs, the live BPM is shown every frame. When
 * calibration completes, the next scene can optionally be loaded.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelleLia.HeartRate.Pulsoid
{
  public class HRPulsoidDemoCalibration : MonoBehaviour
  {
    [Header("References")]
    [SerializeField]
    private PulsoidHeartRateCalibrationController calibrationController;

    [SerializeField]
    private PulsoidHeartRateHistory heartRateHistory;

    [SerializeField]
    private PulsoidHeartRate pulsoidHeartRate;

    [Header("UI")]
    [SerializeField]
    private TMP_Text statusText;

    [SerializeField]
    private TMP_Text timerText;

    [SerializeField]
    private TMP_Text currentBpmText;

    [SerializeField]
    private TMP_Text baselineText;

    [Header("Scene Flow")]
    [SerializeField]
    private bool loadNextSceneAfterCalibration;

    [SerializeField]
    private string nextSceneName = "";

    [Header("Options")]
    [SerializeField]
    private bool showInitialPromptOnStart = true;

    [SerializeField]
    private bool showCurrentBpmDuringCalibration = true;

    private void Awake()
    {
      if (calibrationController == null)
      {
        calibrationController =
          FindAnyObjectByType<PulsoidHeartRateCalibrationController>();
      }

      if (heartRateHistory == null)
      {
        heartRateHistory =
          PulsoidHeartRateHistory.Instance ??
          FindAnyObjectByType<PulsoidHeartRateHistory>();
      }

      if (pulsoidHeartRate == null)
      {
        pulsoidHeartRate =
          PulsoidHeartRate.Instance ??
          FindAnyObjectByType<PulsoidHeartRate>();
      }
    }

    /// <summary>
    /// Relies on Awake having already resolved the controller. Without one, no events are
    /// subscribed and none of the handlers below ever runs.
    /// </summary>
    private void OnEnable()
    {
      if (calibrationController == null)
        return;

      calibrationController.OnCalibrationStarted += HandleCalibrationStarted;
      calibrationController.OnCalibrationTimeUpdated += HandleCalibrationTimeUpdated;
      calibrationController.OnCalibrationCompleted += HandleCalibrationCompleted;
      calibrationController.OnCalibrationFailed += HandleCalibrationFailed;
    }

    /// <summary>
    /// Mirrors OnEnable so a disabled or destroyed object leaves no handlers attached to the
    /// controller.
    /// </summary>
    private void OnDisable()
    {
      if (calibrationController == null)
        return;

      calibrationController.OnCalibrationStarted -= HandleCalibrationStarted;
      calibrationController.OnCalibrationTimeUpdated -= HandleCalibrationTimeUpdated;
      calibrationController.OnCalibrationCompleted -= HandleCalibrationCompleted;
      calibrationController.OnCalibrationFailed -= HandleCalibrationFailed;
    }

    private void Start()
    {
      if (showInitialPromptOnStart && statusText != null)
      {
        // The prompt is skipped when calibration has already completed, so an earlier result is
        // not overwritten.
        if (calibrationController == null ||
            !calibrationController.CalibrationCompleted)
        {
          statusText.text =
            "Press start to begin heart rate calibration.";
        }
      }
    }

    private void Update()
    {
      if (!showCurrentBpmDuringCalibration ||
          currentBpmText == null ||
          pulsoidHeartRate == null)
      {
        return;
      }

      // The BPM text updates only while calibration runs, and keeps its last value afterwards.
      if (calibrationController != null &&
          calibrationController.IsCalibrating)
      {
        currentBpmText.text =
          "Current: " +
          pulsoidHeartRate.currentHeartRate +
          " bpm";
      }
    }

    private void HandleCalibrationStarted()
    {
      if (statusText != null)
      {
        statusText.text =
          "Sit still and relax. Calibrating baseline heart rate...";
      }

      if (timerText != null)
      {
        // The countdown is rounded up, so 29.2 seconds shows as "30s" and the timer reads 0 only
        // when time is actually up.
        timerText.text =
          "Time left: " +
          Mathf.CeilToInt(calibrationController.CalibrationDurationSeconds) +
          "s";
      }

      if (baselineText != null)
      {
        baselineText.text = "Baseline: -- bpm";
      }
    }

    private void HandleCalibrationTimeUpdated(float secondsLeft)
    {
      if (timerText != null)
      {
        timerText.text =
          "Time left: " +
          Mathf.CeilToInt(secondsLeft) +
          "s";
      }
    }

    private void HandleCalibrationCompleted(float baseline)
    {
      if (baselineText != null)
      {
        // The "0" format rounds to a whole number, so a 72.6 baseline shows as "73 bpm".
        baselineText.text =
          "Baseline: " +
          baseline.ToString("0") +
          " bpm";
      }

      if (statusText != null)
      {
        statusText.text = "Calibration complete!";
      }

      // The scene loads only when the option is on and a name is given; otherwise the completion
      // message stays on screen.
      if (loadNextSceneAfterCalibration &&
          !string.IsNullOrEmpty(nextSceneName))
      {
        SceneManager.LoadScene(nextSceneName);
      }
    }

    private void HandleCalibrationFailed(string reason)
    {
      if (statusText == null)
        return;

      // Reason strings are matched exactly, and any unrecognised reason shows the generic failure
      // message.
      switch (reason)
      {
        case "NotEnoughSamples":
          statusText.text =
            "Not enough data. Please try calibration again.";
          break;

        case "MissingHeartRateHistory":
          statusText.text =
            "Error: No HeartRateHistory found.";
          break;

        case "MissingPulsoidHeartRate":
          statusText.text =
            "Error: No PulsoidHeartRate found.";
          break;

        default:
          statusText.text = "Calibration failed.";
          break;
      }
    }
  }
}
