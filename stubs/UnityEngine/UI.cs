// Stand-in for the Unity engine: events, UI components, text, sprites and the screen capture.
// The renderer is not rebuilt: the screen is a blank frame of Screen.width x Screen.height.
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loads the scene at the end of this frame.</summary>
        public static void LoadScene(string sceneName) => EngineHost.RequestLoad(sceneName);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }

    public class Slider : Behaviour
    {
        private float current;

        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => current;
            // Unity's Slider also rounds when wholeNumbers is set, raises onValueChanged and
            // re-clamps when the limits change. This stub only clamps on set.
            set => current = Mathf.Clamp(value, minValue, maxValue);
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = string.Empty;

        public Color color { get; set; } = Color.white;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextureFormat
    {
        RGB24 = 3
    }

    public class Texture2D : Object
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }

        /// <summary>Copies the blank frame: every pixel read is black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = destY; y < destY + (int)source.height && y < height; y++)
            {
                System.Array.Clear(pixels, (y * width + destX) * 3, System.Math.Min((int)source.width, width - destX) * 3);
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public byte[] EncodeToJPG(int quality)
        {
            using MemoryStream stream = new MemoryStream();
            new ImageWriter().WriteJpg(pixels, width, height, ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the blank frame as a PNG at superSize times the screen size.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int width = Screen.width * superSize;
            int height = Screen.height * superSize;
            using FileStream stream = File.Create(filename);
            new ImageWriter().WritePng(new byte[width * height * 3], width, height, ColorComponents.RedGreenBlue, stream);
        }
    }
}
