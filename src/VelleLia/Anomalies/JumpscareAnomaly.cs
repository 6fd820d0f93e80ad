/*
 * Overrides the base anomaly's start and end hooks to show a full-screen jumpscare. On start it
 * shows the assigned sprite on a UI image and plays a one-shot sound. On end it hides and clears
 * the image and stops the audio source. Missing references are skipped individually.
 */
using UnityEngine;

namespace VelleLia.Anomalies
{
    public class JumpscareAnomaly : AnomalyBase
    {
        [Header("Visual")]
        [SerializeField]
        private UnityEngine.UI.Image jumpscareImage;

        [SerializeField]
        private Sprite jumpscareSprite;

        [Header("Audio")]
        [SerializeField]
        private AudioSource audioSource;

        [SerializeField]
        private AudioClip jumpscareSound;

        protected override void OnAnomalyStarted()
        {
            if (jumpscareImage != null)
            {
                jumpscareImage.sprite = jumpscareSprite;
                jumpscareImage.enabled = true;
            }

            if (audioSource != null && jumpscareSound != null)
            {
                audioSource.PlayOneShot(jumpscareSound);
            }
        }

        /// <summary>
        /// Clearing the sprite after disabling the image leaves nothing visible if something else
        /// re-enables the image.
        /// </summary>
        protected override void OnAnomalyEnded()
        {
            if (jumpscareImage != null)
            {
                jumpscareImage.enabled = false;
                jumpscareImage.sprite = null;
            }

            if (audioSource != null)
            {
                audioSource.Stop();
            }
        }
    }
}
