/*
 * Polls the AnomalyHandler's found count every physics step. Once that count reaches
 * amountOfAnomaliesNeeded while every listed carousel anomaly is active, it fires the configured
 * UnityEvent once. Its read-only flags let other code block investigations and jumpscares after
 * that point.
 */
using UnityEngine;
using UnityEngine.Events;

namespace VelleLia.Anomalies
{
public class AnomalyFinalSequenceController
    : MonoBehaviour
{
    [Header("Anomalies Found")]
    [SerializeField]
    private int amountOfAnomaliesNeeded = 5;

    [Header("Non-Jumpscare Checks")]
    [SerializeField]
    private CarouselAnomaly[] nonJumpscareAnomalies;

    [Header("Final Sequence")]
    [SerializeField]
    private UnityEvent finalSequenceBehaviours;

    [Header("Runtime State")]
    [SerializeField]
    private bool finalSequenceStarted;

    private AnomalyHandler anomalyHandler;

    public bool FinalSequenceStarted =>
        finalSequenceStarted;

    public bool CanInvestigate =>
        !finalSequenceStarted;

    public bool CanTriggerJumpscares =>
        !finalSequenceStarted;

    private void Start()
    {
        // Without a handler in the scene, every check returns early.
        anomalyHandler =
            FindAnyObjectByType<
                AnomalyHandler>();
    }

    private void FixedUpdate()
    {
        CheckFinalSequence();
    }

    public void CheckFinalSequence()
    {
        if (finalSequenceStarted)
            return;

        if (anomalyHandler == null)
            return;

        // With the default of 5, four found anomalies keep it waiting whatever the carousels'
        // state.
        if (anomalyHandler.anomaliesFound <
            amountOfAnomaliesNeeded)
        {
            return;
        }

        if (!AreAllNonJumpscaresActive())
            return;

        StartFinalSequence();
    }

    private bool AreAllNonJumpscaresActive()
    {
        // An empty or unset list never passes, and any null entry fails the check.
        if (nonJumpscareAnomalies == null ||
            nonJumpscareAnomalies.Length == 0)
        {
            return false;
        }

        for (int i = 0;
             i < nonJumpscareAnomalies.Length;
             i++)
        {
            if (nonJumpscareAnomalies[i] == null)
                return false;

            if (!nonJumpscareAnomalies[i]
                    .IsAnomalyActive)
            {
                return false;
            }
        }

        return true;
    }

    private void StartFinalSequence()
    {
        // Set before invoking the event, so a listener calling CheckFinalSequence cannot start it
        // a second time.
        finalSequenceStarted = true;

        finalSequenceBehaviours?.Invoke();

        Debug.Log("Final sequence started.");
    }
}
}
