/*
 * Captures the screen to an image file, either on a hotkey or when called. A request starts one
 * coroutine that fires the requested event, plays an optional shutter sound, runs the optional
 * flash to the end and waits for the end of the frame. It then builds a folder and file name, and
 * either hands PNG capture to ScreenCapture or reads the screen into a texture and writes the JPG
 * bytes itself. The _isCapturing flag stays set for the whole routine, so requests that arrive
 * meanwhile are dropped rather than queued.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace VelleLia.ScreenshotSystem
{
    public class JEScreenshotSystem : MonoBehaviour
    {
        public enum ImageFormat
        {
            PNG,
            JPG
        }

        [Header("Input")]
        [SerializeField] private bool enableHotkey = true;
        [SerializeField] private KeyCode screenshotKey = KeyCode.F12;

        [Header("Save Settings")]
        [Tooltip("Subfolder inside the chosen base path.")]
        [SerializeField] private string folderName = "Screenshots";
        [Tooltip("If true, saves in Application.persistentDataPath (best for builds). If false, uses Application.dataPath.")]
        [SerializeField] private bool usePersistentDataPath = true;
        [Tooltip("PNG is recommended. JPG is smaller but lossy.")]
        [SerializeField] private ImageFormat imageFormat = ImageFormat.PNG;

        [Tooltip("Prefix before the timestamp in the filename.")]
        [SerializeField] private string filePrefix = "Screenshot_";

        [Tooltip("Only used for JPG (1-100). Ignored for PNG.")]
        [Range(1, 100)]
        [SerializeField] private int jpgQuality = 90;

        /// <summary>
        /// superSize is passed only to the PNG capture; the JPG path always reads Screen.width by
        /// Screen.height.
        /// </summary>
        [Header("Resolution")]
        [Tooltip("1 = normal resolution. 2 = double resolution, etc.")]
        [Range(1, 8)]
        [SerializeField] private int superSize = 1;

        [Header("Feedback")]
        [SerializeField] private bool logToConsole = true;
        [Header("Optional Flash")]
        [Tooltip("Optional overlay canvas group used for a quick flash when capturing.")]
        [SerializeField] private CanvasGroup flashCanvasGroup;
        [Tooltip("Flash duration in seconds.")]
        [SerializeField] private float flashDuration = 0.08f;

        [Tooltip("Optional: call events when a screenshot is requested/saved.")]
        [SerializeField] private UnityEvent onScreenshotRequested;
        [SerializeField] private UnityEvent onScreenshotSaved;

        [Header("Optional Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip shutterClip;

        private bool _isCapturing;

        private void Update()
        {
            if (!enableHotkey)
                return;

            if (Input.GetKeyDown(screenshotKey))
            {
                RequestScreenshot();
            }
        }

        /// <summary>
        /// Call this from a UI button, input action, or another script.
        /// </summary>
        public void RequestScreenshot()
        {
            if (_isCapturing)
                return;

            StartCoroutine(CaptureRoutine());
        }

        /// <summary>
        /// Optional variant if you want a custom filename without extension.
        /// </summary>
        public void RequestScreenshot(string filenameWithoutExtension)
        {
            if (_isCapturing)
                return;

            StartCoroutine(CaptureRoutine(filenameWithoutExtension));
        }

        private IEnumerator CaptureRoutine(string filenameWithoutExtension = null)
        {
            _isCapturing = true;

            onScreenshotRequested?.Invoke();

            if (audioSource != null && shutterClip != null)
            {
                audioSource.PlayOneShot(shutterClip);
            }

            if (flashCanvasGroup != null)
            {
                // Waiting on the flash means the overlay is back at alpha 0 before the capture, so
                // the flash itself is not in the image.
                yield return StartCoroutine(FlashRoutine());
            }

            // Let Unity finish the current frame before capture.
            yield return new WaitForEndOfFrame();

            string directory = GetDirectoryPath();
            EnsureDirectoryExists(directory);

            // Timestamps go down to the millisecond, so captures in the same second keep apart.
            string finalName = BuildFileName(filenameWithoutExtension);
            string extension = imageFormat == ImageFormat.PNG ? ".png" : ".jpg";
            string fullPath = Path.Combine(directory, finalName + extension);

            if (imageFormat == ImageFormat.PNG)
            {
                // ScreenCapture writes the file itself later, which is why the log says queued and
                // why onScreenshotSaved can fire before the file exists.
                ScreenCapture.CaptureScreenshot(fullPath, superSize);

                if (logToConsole)
                    Debug.Log($"[JEScreenshotSystem] Screenshot saved (queued): {fullPath}");
            }
            else
            {
                // JPG: capture to texture, encode manually, then save.
                yield return StartCoroutine(CaptureJpgToPath(fullPath, jpgQuality));
            }

            // For JPG this event also fires after a failed write, since CaptureJpgToPath only logs
            // the error.
            onScreenshotSaved?.Invoke();
            _isCapturing = false;
        }

        /// <summary>
        /// Reads the whole screen from the current render target into an RGB texture, so it must
        /// run after WaitForEndOfFrame, as CaptureRoutine arranges. The texture is destroyed right
        /// after encoding. The clamp keeps quality within 1 to 100 even if the field was set
        /// outside the inspector range.
        /// </summary>
        private IEnumerator CaptureJpgToPath(string fullPath, int quality)
        {
            int width = Screen.width;
            int height = Screen.height;

            Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, mipChain: false);
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0, recalculateMipMaps: false);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            byte[] bytes = tex.EncodeToJPG(Mathf.Clamp(quality, 1, 100));
            Destroy(tex);

            try
            {
                // WriteAllBytes replaces any existing file, so a repeated custom name overwrites
                // the earlier shot.
                File.WriteAllBytes(fullPath, bytes);

                if (logToConsole)
                    Debug.Log($"[JEScreenshotSystem] Screenshot saved: {fullPath}");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[JEScreenshotSystem] Failed to save screenshot: {e.Message}\nPath: {fullPath}");
            }

            yield return null;
        }

        /// <summary>
        /// Timing uses unscaled time, so the flash lasts flashDuration seconds even when
        /// Time.timeScale is 0. With a positive duration, at least one frame shows full alpha.
        /// </summary>
        private IEnumerator FlashRoutine()
        {
            flashCanvasGroup.alpha = 1f;

            float time = 0f;
            while (time < flashDuration)
            {
                time += Time.unscaledDeltaTime;
                yield return null;
            }

            flashCanvasGroup.alpha = 0f;
        }

        private string GetDirectoryPath()
        {
            string basePath = usePersistentDataPath ? Application.persistentDataPath : Application.dataPath;
            return Path.Combine(basePath, folderName);
        }

        private void EnsureDirectoryExists(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
            }
            catch (System.Exception e)
            {
                // Logged like a failed write, so the capture still ends and later requests run.
                Debug.LogError($"[JEScreenshotSystem] Failed to create folder: {e.Message}\nPath: {directoryPath}");
            }
        }

        /// <summary>
        /// A non-blank custom name wins. Otherwise the name is the prefix plus local time as
        /// year-month-day_hour-minute-second-millisecond, formatted with the invariant culture so
        /// digits and separators don't change with the user's locale. Both results go through
        /// SanitizeFileName, since the prefix and custom names may carry characters the file system
        /// rejects.
        /// </summary>
        private string BuildFileName(string customName)
        {
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return SanitizeFileName(customName);
            }

            string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
            return SanitizeFileName(filePrefix + timestamp);
        }

        /// <summary>
        /// Each character the platform forbids in file names, such as a path separator, becomes an
        /// underscore, and surrounding whitespace is trimmed afterwards; "a/b " becomes "a_b".
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }

            return fileName.Trim();
        }
    }
}
