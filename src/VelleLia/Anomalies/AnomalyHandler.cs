/*
 * Schedules anomalies at random intervals and limits how many run at once. A spawn coroutine waits
 * a random delay between minDelay and maxDelay, picks an inactive anomaly by spawn weight, and
 * requests it. The request either starts the anomaly at once or, if the active limit or a running
 * jumpscare blocks it, places it in a bounded queue that a second coroutine retries every
 * queueCheckDelay seconds. Anomalies report back through OnAnomalyResolved or OnAnomalyMissed,
 * which update the counters, free a slot and try the queue straight away. canSpawnNewAnomalies
 * gates every start, request and queue pass.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace VelleLia.Anomalies
{
public class AnomalyHandler : MonoBehaviour
{
    [SerializeField]
    private bool allowSameAnomalyTwiceInARow;

    [Header("Anomalies")]
    [SerializeField]
    private List<AnomalyBase> anomalies =
        new List<AnomalyBase>();

    [Header("Timing")]
    [SerializeField]
    private float minDelay = 10f;

    [SerializeField]
    private float maxDelay = 25f;

    [Header("Rules")]
    [SerializeField]
    private int maxActiveAnomalies = 1;

    [SerializeField]
    private bool startAutomatically = true;

    [Header("Queue")]
    [SerializeField]
    private bool useQueue = true;

    [SerializeField]
    private int maxQueuedAnomalies = 5;

    [SerializeField]
    private float queueCheckDelay = 0.1f;

    [Header("Jumpscare Safety")]
    [SerializeField]
    private bool preventOverlappingJumpscares = true;

    [Header("Debug")]
    [SerializeField]
    private bool debugLogs = true;

    [Header("Game State")]
    public int anomaliesFound = 0;
    public int anomaliesMissed = 0;

    /// <summary>
    /// Anomalies this handler started and has not yet heard back from; its count is compared
    /// against maxActiveAnomalies.
    /// </summary>
    private readonly List<AnomalyBase> activeAnomalies =
        new List<AnomalyBase>();

    private readonly Queue<AnomalyBase>
        anomalyQueue =
        new Queue<AnomalyBase>();

    private Coroutine spawnLoopRoutine;
    private Coroutine queueRoutine;

    /// <summary>
    /// Read only by the random picker, to avoid repeats.
    /// </summary>
    private AnomalyBase lastTriggeredAnomaly;

    private bool isRunning;

    private bool canSpawnNewAnomalies = true;

    public bool CanSpawnNewAnomalies
        => canSpawnNewAnomalies;

    private void Awake()
    {
        AssignHandlerToAnomalies();
    }

    private void Start()
    {
        if (startAutomatically)
            StartAnomalySystem();
    }

    public void StartAnomalySystem()
    {
        // Ignored when already running, so neither coroutine is started twice.
        if (isRunning)
            return;

        canSpawnNewAnomalies = true;

        isRunning = true;

        StartSpawnLoop();
        StartQueueLoop();
    }

    public void StopAnomalySystem()
    {
        if (!isRunning)
            return;

        isRunning = false;
        canSpawnNewAnomalies = false;

        StopSpawnLoop();
        StopQueueLoop();

        // Queued requests are dropped; anomalies already active keep running and can still report
        // back.
        anomalyQueue.Clear();
    }

    public void StopSpawningNewAnomalies()
    {
        // Unlike StopAnomalySystem, this leaves isRunning and the queue coroutine alive; the queue
        // loop simply skips its passes while spawning is off.
        canSpawnNewAnomalies = false;

        StopSpawnLoop();

        anomalyQueue.Clear();

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Stopped spawning new anomalies.");
        }
    }

    public void RestartSpawningNewAnomalies()
    {
        // Also works as a restart after StopAnomalySystem, since it sets isRunning again; the
        // Start*Loop helpers skip coroutines that already exist.
        if (!isRunning)
        {
            isRunning = true;
        }

        canSpawnNewAnomalies = true;

        StartSpawnLoop();
        StartQueueLoop();

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Restarted spawning new anomalies.");
        }
    }

    private void StartSpawnLoop()
    {
        // The handle is the only guard against two spawn loops; SpawnLoop clears it when it exits.
        if (spawnLoopRoutine != null)
            return;

        spawnLoopRoutine =
            StartCoroutine(SpawnLoop());
    }

    private void StopSpawnLoop()
    {
        if (spawnLoopRoutine == null)
            return;

        StopCoroutine(spawnLoopRoutine);
        spawnLoopRoutine = null;
    }

    private void StartQueueLoop()
    {
        // With useQueue off, no queue coroutine runs and RequestAnomaly drops blocked requests.
        if (!useQueue)
            return;

        if (queueRoutine != null)
            return;

        queueRoutine =
            StartCoroutine(QueueLoop());
    }

    private void StopQueueLoop()
    {
        if (queueRoutine == null)
            return;

        StopCoroutine(queueRoutine);
        queueRoutine = null;
    }

    private void AssignHandlerToAnomalies()
    {
        foreach (AnomalyBase anomaly in anomalies)
        {
            if (anomaly == null)
                continue;

            anomaly.SetHandler(this);
        }
    }

    private IEnumerator SpawnLoop()
    {
        while (isRunning && canSpawnNewAnomalies)
        {
            // Float Random.Range includes both ends, so with the defaults each wait is 10 to 25
            // seconds.
            float delay = Random.Range(
                minDelay,
                maxDelay
            );

            yield return new WaitForSeconds(delay);

            // Rechecked after the wait because either flag may have changed meanwhile.
            if (!isRunning || !canSpawnNewAnomalies)
                break;

            RequestRandomAnomaly();
        }

        // Clearing the handle lets StartSpawnLoop begin a fresh loop later.
        spawnLoopRoutine = null;
    }

    public void RequestRandomAnomaly()
    {
        if (!canSpawnNewAnomalies)
            return;

        AnomalyBase anomaly =
            GetRandomWeightedAnomaly();

        if (anomaly == null)
        {
            if (debugLogs)
            {
                Debug.LogWarning(
                    $"[{nameof(AnomalyHandler)}] " +
                    $"No valid anomaly found."
                );
            }

            return;
        }

        RequestAnomaly(anomaly);
    }

    public void RequestAnomaly(AnomalyBase anomaly)
    {
        if (!canSpawnNewAnomalies)
            return;

        if (anomaly == null)
            return;

        // A request that can start now bypasses the queue, even if older requests are waiting.
        if (CanStartAnomalyNow(anomaly))
        {
            StartAnomaly(anomaly);
            return;
        }

        if (!useQueue)
            return;

        // With the default maximum of 5, a sixth blocked request is dropped. Nothing checks for
        // duplicates, so one anomaly can fill several slots.
        if (anomalyQueue.Count >= maxQueuedAnomalies)
        {
            if (debugLogs)
            {
                Debug.LogWarning(
                    $"[{nameof(AnomalyHandler)}] " +
                    $"Queue full. Anomaly ignored."
                );
            }

            return;
        }

        anomalyQueue.Enqueue(anomaly);

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Queued anomaly: " +
                $"{anomaly.AnomalyName}"
            );
        }
    }

    private IEnumerator QueueLoop()
    {
        // Keeps running while spawning is paused, so it is alive when spawning resumes.
        while (isRunning)
        {
            yield return new WaitForSeconds(
                queueCheckDelay
            );

            if (!canSpawnNewAnomalies)
                continue;

            TryProcessQueue();
        }

        queueRoutine = null;
    }

    private void TryProcessQueue()
    {
        if (!canSpawnNewAnomalies)
            return;

        if (anomalyQueue.Count == 0)
            return;

        // Each pass looks at every entry once: blocked entries go to the back, and the first
        // startable one starts and ends the pass. For example, with queue A, B, C where only B can
        // start, A moves behind C and B starts, leaving C, A.
        int amount = anomalyQueue.Count;

        for (int i = 0; i < amount; i++)
        {
            AnomalyBase anomaly =
                anomalyQueue.Dequeue();

            // Null entries are removed from the queue for good.
            if (anomaly == null)
                continue;

            if (CanStartAnomalyNow(anomaly))
            {
                StartAnomaly(anomaly);
                return;
            }

            anomalyQueue.Enqueue(anomaly);
        }
    }

    private bool CanStartAnomalyNow(
        AnomalyBase anomaly)
    {
        // A new anomaly is blocked when already active or when the active limit is reached. A
        // jumpscare is also blocked by any active jumpscare when preventOverlappingJumpscares is
        // set.
        if (!canSpawnNewAnomalies)
            return false;

        if (anomaly == null)
            return false;

        if (anomaly.IsActive)
            return false;

        if (activeAnomalies.Count >=
            maxActiveAnomalies)
        {
            return false;
        }

        if (preventOverlappingJumpscares
            && anomaly.IsJumpscare)
        {
            if (IsAnyJumpscareActive())
                return false;
        }

        return true;
    }

    private bool IsAnyJumpscareActive()
    {
        // IsActive is checked too, since an entry stays in the list until the handler hears it was
        // resolved or missed.
        foreach (AnomalyBase anomaly in activeAnomalies)
        {
            if (anomaly == null)
                continue;

            if (!anomaly.IsJumpscare)
                continue;

            if (anomaly.IsActive)
                return true;
        }

        return false;
    }

    private void StartAnomaly(
        AnomalyBase anomaly)
    {
        if (!canSpawnNewAnomalies)
            return;

        if (anomaly == null)
            return;

        // Added before TriggerAnomaly, so the active count already includes it while the anomaly's
        // start hook runs.
        activeAnomalies.Add(anomaly);
        
        lastTriggeredAnomaly = anomaly;
        
        anomaly.TriggerAnomaly();

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Started anomaly: " +
                $"{anomaly.AnomalyName}"
            );
        }
    }

    private AnomalyBase GetRandomWeightedAnomaly()
    {
        // The pool skips null, active and zero-weight entries. It also skips the last triggered
        // anomaly when that anomaly forbids repeats or allowSameAnomalyTwiceInARow is off. If the
        // only candidate was the last one triggered, the pool is empty and null is returned.
        List<AnomalyBase> pool =
            new List<AnomalyBase>();

        foreach (AnomalyBase anomaly in anomalies)
        {
            if (anomaly == null)
                continue;

            if (anomaly.IsActive)
                continue;

            if (anomaly.SpawnWeight <= 0)
                continue;
            
            if (!anomaly.CanRepeat &&
                anomaly == lastTriggeredAnomaly)
            {
                continue;
            }

            if (!allowSameAnomalyTwiceInARow &&
                anomaly == lastTriggeredAnomaly)
            {
                continue;
            }


            pool.Add(anomaly);
        }

        if (pool.Count == 0)
            return null;

        return GetWeightedRandomFromPool(pool);
    }

    private AnomalyBase GetWeightedRandomFromPool(
        List<AnomalyBase> pool)
    {
        int totalWeight = 0;

        foreach (AnomalyBase anomaly in pool)
        {
            totalWeight += anomaly.SpawnWeight;
        }

        if (totalWeight <= 0)
            return null;

        // Integer Random.Range excludes the upper bound, so the roll is 0 to totalWeight - 1. With
        // weights 1, 3, 2 (total 6) and a roll of 2, subtracting gives 1 then -2, so the second
        // anomaly is chosen; rolls 1 to 3 pick it, 3 chances in 6.
        int randomValue =
            Random.Range(
                0,
                totalWeight
            );

        foreach (AnomalyBase anomaly in pool)
        {
            randomValue -= anomaly.SpawnWeight;

            if (randomValue < 0)
                return anomaly;
        }

        return pool[pool.Count - 1];
    }

    public void OnAnomalyResolved(
        AnomalyBase anomaly)
    {
        if (anomaly == null)
            return;

        // Removed before TryProcessQueue so the freed slot lets a queued anomaly start in the same
        // call.
        if (activeAnomalies.Contains(anomaly))
        {
            activeAnomalies.Remove(anomaly);
        }

        // Counted for every resolution, including anomalies that ended through auto-finish rather
        // than investigation.
        anomaliesFound++;

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Resolved anomaly: " +
                $"{anomaly.AnomalyName}"
            );
        }

        TryProcessQueue();
    }

    public void OnAnomalyMissed(
        AnomalyBase anomaly)
    {
        // Same bookkeeping as OnAnomalyResolved, but increments anomaliesMissed instead.
        if (anomaly == null)
            return;

        if (activeAnomalies.Contains(anomaly))
        {
            activeAnomalies.Remove(anomaly);
        }

        anomaliesMissed++;

        if (debugLogs)
        {
            Debug.Log(
                $"[{nameof(AnomalyHandler)}] " +
                $"Missed anomaly: " +
                $"{anomaly.AnomalyName}"
            );
        }

        TryProcessQueue();
    }
}
}
