// Stand-in for Unity's assets and engine services (Texture2D, Sprite, Font, TextAsset, AudioClip,
// AudioSource, AudioListener, Camera, Canvas, RectOffset, Application, Time, Debug, Screen,
// ScreenCapture): textures keep their pixels, audio keeps a play clock, the screenshot is the
// screen as text (UnityStandIn.Tela).
using System;
using System.IO;
using UnityStandIn;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum SpriteMeshType { FullRect = 0 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        /// <summary>y = 0 is the bottom row.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: " + colors.Length + " colours for " + pixels.Length + " pixels");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>No GPU: the pixels are already where they are kept.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>No decoder (the text screen draws no pixels): LoadImage accepts PNG or JPEG data and keeps the texture's size.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
            => data?.Length > 8 && (data[0] == 0x89 && data[1] == 'P' || data[0] == 0xFF && data[1] == 0xD8);
    }

    public class Sprite : Object
    {
        internal Texture2D textura;
        internal Rect retangulo;
        Vector4 _borda;

        public Vector4 border => _borda;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
            => new Sprite { textura = texture, retangulo = rect, _borda = border };
    }

    public class Font : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
    }

    public class AudioClip : Object { }

    public class AudioListener : Component { }

    /// <summary>No sound: a play clock that runs on the player's time while playing.</summary>
    public class AudioSource : Component
    {
        double _inicio, _pausado;
        bool _tocando;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying => _tocando;
        public float time => (float)(_tocando ? Player.Relogio - _inicio : _pausado);

        public void Play()
        {
            if (clip == null) return;
            _inicio = Player.Relogio;
            _tocando = true;
        }

        public void Pause()
        {
            if (!_tocando) return;
            _pausado = Player.Relogio - _inicio;
            _tocando = false;
        }

        public void UnPause()
        {
            if (_tocando || clip == null) return;
            _inicio = Player.Relogio - _pausado;
            _tocando = true;
        }
    }

    public class Camera : Component { }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1 }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; }
        public bool pixelPerfect { get; set; }
        /// <summary>No layout is solved in the stand-in: nothing to rebuild.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public class RectOffset { }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }
        public static bool isPlaying => true;
        public static string streamingAssetsPath => Player.PastaStreaming;
        public static string persistentDataPath => Player.PastaDados;
        /// <summary>Ends the frame loop (Player.Saiu).</summary>
        public static void Quit() => Player.Saiu = true;

        public static void OpenURL(string url)
        {
            Player.UltimaUrl = url;
            Console.WriteLine("[OpenURL] " + url);
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)Player.Relogio;
        public static float unscaledDeltaTime => (float)Player.Delta;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[error] " + message);
    }

    public enum FullScreenMode { Windowed = 3 }

    public static class Screen
    {
        /// <summary>The screen is text (UnityStandIn.Tela): no window to size.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the screen as text (UnityStandIn.Tela.Texto) to the file.</summary>
        public static void CaptureScreenshot(string filename)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(filename, Tela.Texto());
        }
    }
}
