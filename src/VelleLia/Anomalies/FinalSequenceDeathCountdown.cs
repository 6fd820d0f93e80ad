/*
 * Runs a one-time final chase. It picks a random death time, plays a voice line and then a death
 * scream just before that time, and finally loads the credits scene. The coroutine started by
 * StartFinalSequence does the timing. The sequenceStarted flag keeps later calls, including
 * re-enables with playOnStart, from starting it again. If no AudioSource is assigned, sounds fall
 * back to one on the same GameObject and are skipped when none exists.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelleLia.Anomalies
{
    public class FinalSequenceDeathCountdown : MonoBehaviour
    {
        [Header("Audio")]
        [SerializeField]
        private AudioSource audioSource;

        [SerializeField]
        private AudioClip ringleaderRunVoiceLine;

        [SerializeField]
        private float screamBeforeDeathTime = 2f;

        [Header("Playback")]
        [SerializeField]
        private bool playOnStart = true;

        [Header("Death Countdown")]
        [SerializeField]
        private float minimumDeathTime = 20f;

        [SerializeField]
        private float maximumDeathTime = 45f;

        [Header("Death SFX")]
        [SerializeField]
        private AudioClip deathScreamSfx;

        [Header("Scene Loading")]
        [SerializeField]
        private string creditsSceneName = "Credits";

        [Header("Runtime State")]
        [SerializeField]
        private bool sequenceStarted;

        [SerializeField]
        private float chosenDeathTime;

        private Coroutine sequenceRoutine;

        public bool SequenceStarted => sequenceStarted;
        public float ChosenDeathTime => chosenDeathTime;

        /// <summary>
        /// Runs on every enable, but the sequenceStarted guard means only the first one starts
        /// anything.
        /// </summary>
        private void OnEnable()
        {
            if (playOnStart)
            {
                StartFinalSequence();
            }
        }

        public void StartFinalSequence()
        {
            if (sequenceStarted)
                return;

            sequenceStarted = true;

            if (sequenceRoutine != null)
            {
                StopCoroutine(sequenceRoutine);
            }

            sequenceRoutine = StartCoroutine(FinalSequenceRoutine());
        }

        private IEnumerator FinalSequenceRoutine()
        {
            // Picked once per run, between 20 and 45 seconds by default.
            chosenDeathTime = Random.Range(
                minimumDeathTime,
                maximumDeathTime
            );

            PlayRingleaderVoiceLine();

            Debug.Log($"Final chase started. Player death in {chosenDeathTime:F1} seconds.");

            // With a 30 s pick and a 2 s scream lead, the scream plays at 28 s and the credits
            // load at 30 s. If the pick is shorter than the lead, the scream plays at once and the
            // credits load one full lead later.
            float timeBeforeScream = Mathf.Max(
                0f,
                chosenDeathTime - screamBeforeDeathTime
            );

            yield return new WaitForSeconds(timeBeforeScream);

            PlayDeathScream();

            yield return new WaitForSeconds(screamBeforeDeathTime);

            LoadCreditsScene();
        }

        private void PlayRingleaderVoiceLine()
        {
            EnsureAudioSource();

            if (audioSource == null || ringleaderRunVoiceLine == null)
                return;

            audioSource.PlayOneShot(ringleaderRunVoiceLine);
        }

        private void PlayDeathScream()
        {
            EnsureAudioSource();

            if (audioSource == null || deathScreamSfx == null)
                return;

            audioSource.PlayOneShot(deathScreamSfx);

            Debug.Log("Played death scream SFX.");
        }

        private void EnsureAudioSource()
        {
            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }
        }

        private void LoadCreditsScene()
        {
            // A blank name logs a warning instead of loading, leaving the game in the current
            // scene.
            if (string.IsNullOrWhiteSpace(creditsSceneName))
            {
                Debug.LogWarning("Credits scene name is empty.");
                return;
            }

            SceneManager.LoadScene(creditsSceneName);
        }
    }
}
