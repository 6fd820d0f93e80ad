/*
 * Polls the Pulsoid service over HTTP and passes each reading into the game. A coroutine started
 * in OnEnable sends a bearer-token GET through a static HttpClient, yields each frame until the
 * task finishes, hands a successful parse to ApplyReading, and then waits pollInterval before the
 * next request. Awake keeps one instance across scene loads, so the URL and token of the first
 * instance are the ones used.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using UnityEngine;

namespace VelleLia.HeartRate.Pulsoid
{
    /// <summary>
    /// Reads the wearer's heart rate from the Pulsoid service while enabled: each reading sets
    /// currentHeartRate, goes into PulsoidHeartRateHistory while tracking, and is reported to
    /// HeartRateSourceManager. A failed request keeps the last value.
    /// </summary>
    public class PulsoidHeartRate : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance's Awake; a later duplicate destroys its whole game object,
        /// including any other components on it.
        /// </summary>
        public static PulsoidHeartRate Instance { get; private set; }

        [Header("Pulsoid Service")]
        [SerializeField] private string latestHeartRateUrl = "https://dev.pulsoid.net/api/v1/data/heart_rate/latest";
        [SerializeField] private string accessToken;
        /// <summary>
        /// Seconds between the end of one request and the start of the next, so the real period is
        /// this plus the request time.
        /// </summary>
        [SerializeField] private float pollInterval = 1f;

        [Header("Runtime State")]
        public float currentHeartRate;

        /// <summary>Written by HeartRateSourceManager; readings are recorded only while true.</summary>
        public bool isTracking;

        /// <summary>
        /// One static client serves the requests of every instance.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private Coroutine pollRoutine;

        [Serializable]
        private class LatestHeartRate
        {
            /// <summary>
            /// Field names match the JSON keys because JsonUtility maps by field name; measured_at
            /// is passed on as the history timestamp.
            /// </summary>
            public long measured_at;
            public HeartRateData data;
        }

        [Serializable]
        private class HeartRateData
        {
            public int heart_rate;
        }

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

        private void OnEnable()
        {
            // Each enable starts a fresh poll loop, which the matching OnDisable stops.
            pollRoutine = StartCoroutine(PollRoutine());
        }

        private void OnDisable()
        {
            // Disabling a component leaves its coroutines running, so the poll is stopped here.
            StopCoroutine(pollRoutine);
            pollRoutine = null;
        }

        private IEnumerator PollRoutine()
        {
            while (true)
            {
                // The request runs off the main thread; only this coroutine touches game objects.
                Task<LatestHeartRate> request = RequestLatestAsync(latestHeartRateUrl, accessToken);

                // Checks the task each frame instead of awaiting it, so ApplyReading runs on the
                // main thread inside the coroutine.
                while (!request.IsCompleted)
                {
                    yield return null;
                }

                // A successful response without data also takes the failure branch; the warning
                // then shows an empty reason, as there is no exception.
                if (request.IsCompletedSuccessfully && request.Result?.data != null)
                {
                    ApplyReading(request.Result);
                }
                else
                {
                    Debug.LogWarning($"[PulsoidHeartRate] Heart rate request failed: {request.Exception?.GetBaseException().Message}");
                }

                // WaitForSeconds uses scaled time, so a time scale of 0 holds polling after the
                // current reading.
                yield return new WaitForSeconds(pollInterval);
            }
        }

        private static async Task<LatestHeartRate> RequestLatestAsync(string url, string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using HttpResponseMessage response = await httpClient.SendAsync(request);
            // A non-success status code throws here, faulting the task so the coroutine logs it.
            response.EnsureSuccessStatusCode();

            return JsonUtility.FromJson<LatestHeartRate>(await response.Content.ReadAsStringAsync());
        }

        private void ApplyReading(LatestHeartRate latest)
        {
            currentHeartRate = latest.data.heart_rate;

            if (isTracking && PulsoidHeartRateHistory.Instance != null)
            {
                PulsoidHeartRateHistory.Instance.AddEntry(currentHeartRate, latest.measured_at);
            }

            if (HeartRateSourceManager.Instance != null)
            {
                HeartRateSourceManager.Instance.ReportHeartRateFromPulsoid(currentHeartRate);
            }
        }
    }
}
