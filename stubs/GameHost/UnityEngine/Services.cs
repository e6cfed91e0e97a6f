// Stand-in for Unity's engine services (Time, Input, Screen, Debug, Application, Resources, images, ...): Time, Input and Screen hold what the host sets each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        /// <summary>
        /// This grows only by the seconds passed to Advance, whereas Unity reads a real clock that
        /// keeps running between frames and within one.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;

        // Starts the next frame, seconds after the last.
        public static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds; realtimeSinceStartupAsDouble += seconds;
            // deltaTime is never capped here, whereas Unity limits it to Time.maximumDeltaTime, so
            // a long frame gives a larger step than the engine would.
            deltaTime = seconds * timeScale; time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket = 91, RightBracket = 93,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static HashSet<KeyCode> _held = new(), _last = new();

        // Starts a frame with these keys and mouse buttons (Mouse0..Mouse2) held: those not held last frame
        // count as pressed this frame, those no longer held as released.
        // Then what the game does each frame with these keys runs (FrameStarted): exit listeners, the current build handler.
        public static void SetFrame(params KeyCode[] held) { _last = _held; _held = new HashSet<KeyCode>(held); FrameStarted?.Invoke(); }
        internal static event System.Action FrameStarted;
        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// This keeps its value across frames until the host sets it again, whereas Unity's value
        /// covers only the current frame's scrolling and is zero when the wheel is still.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; set; }
        /// <summary>
        /// This keeps its text until the host changes it, since SetFrame leaves it alone, whereas
        /// Unity's holds only the characters typed during the current frame.
        /// </summary>
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _held.Contains(key) && !_last.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !_held.Contains(key) && _last.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        // The wheel axis moves a tenth per notch of mouseScrollDelta; no other axis is bound.
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y * 0.1f : 0;
    }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920 by 1080 unless the host sets them, whereas Unity reports the game
        /// window's size and offers no setter.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    // The game's log: a logged line raises Application.logMessageReceived with its text, the caller's stack and its type.
    public static class Debug
    {
        public static void LogError(object message) =>
            Application.Logged(message?.ToString() ?? "Null", new System.Diagnostics.StackTrace(1, true).ToString(), LogType.Error);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Logged(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        /// <summary>
        /// This is empty unless set, whereas Unity returns the version from the player settings.
        /// </summary>
        public static string version { get; set; } = "";
        public static string unityVersion { get; set; } = "";
        public static bool isFocused { get; set; } = true;
        // No browser or file manager is started here.
        public static void OpenURL(string url) { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string held in memory, whereas Unity's property reads and writes the
        /// operating system's clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Present because the mod names it; it calls none of its members.
    public static class Random { }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        // There is no GPU to read back from; textures live in memory in any format.
        public static bool supportsAsyncGPUReadback => false;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> Builtin = new();
        // Every live object of the type, active or not, in the scene or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>().ToArray();
        // The engine's built-in assets: one object per type and path asked for.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue((typeof(T), path), out var found) || found == null)
            {
                // This is a blank instance named after the path's file name, whereas Unity hands
                // back the engine's real built-in asset with its data.
                found = (Object)Activator.CreateInstance(typeof(T), true);
                found.name = Path.GetFileNameWithoutExtension(path);
                found.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Builtin[(typeof(T), path)] = found;
            }
            return (T)found;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class AsyncOperation : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public bool isDone { get; set; }
        /// <summary>
        /// This is only ever 0 or 1, following isDone, whereas Unity reports fractions while an
        /// operation runs.
        /// </summary>
        public float progress => isDone ? 1 : 0;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Neck = 9, Head,
        LeftUpperArm = 13, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye,
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    // Holds its parameters; no animation plays.
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new();
        public AnimatorCullingMode cullingMode { get; set; }
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void Rebind() => _bools.Clear();
        public void Update(float deltaTime) { }
        // No avatar is loaded here, so no bone is mapped to a transform.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public class Animation : Behaviour { }

    // PNG files: RGBA 8-bit encoding, and decoding of 8-bit greyscale, RGB and RGBA images without interlacing; JPEG files: size only.
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.Pixels[y * w + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            BigEndian(header, 0, w); BigEndian(header, 4, h); header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            var bytes = data?.ToArray();
            if (bytes != null && bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8) return LoadJpeg(tex, bytes, markNonReadable);
            if (bytes == null || bytes.Length < 8 || !bytes.Take(8).SequenceEqual(Signature)) return false;
            try
            {
                int pos = 8, w = 0, h = 0, channels = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= bytes.Length)
                {
                    int len = ReadBigEndian(bytes, pos);
                    string type = System.Text.Encoding.ASCII.GetString(bytes, pos + 4, 4);
                    if (type == "IHDR")
                    {
                        w = ReadBigEndian(bytes, pos + 8); h = ReadBigEndian(bytes, pos + 12);
                        channels = bytes[pos + 17] switch { 0 => 1, 2 => 3, 6 => 4, _ => 0 };
                        // Palette, greyscale-with-alpha, 16-bit and interlaced images are refused
                        // here with false, whereas Unity's LoadImage decodes those kinds of PNG as
                        // well.
                        if (bytes[pos + 16] != 8 || bytes[pos + 20] != 0 || channels == 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(bytes, pos + 8, len);
                    else if (type == "IEND") break;
                    pos += 12 + len;
                }
                if (w <= 0 || h <= 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] r = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var pixels = new Color[w * h];
                for (int row = 0; row < h; row++)
                {
                    int filter = r[row * (stride + 1)];
                    var line = new byte[stride];
                    Array.Copy(r, row * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        line[i] = (byte)(line[i] + filter switch
                        {
                            1 => a, 2 => b, 3 => (a + b) / 2,
                            4 => Paeth(a, b, c),
                            _ => 0,
                        });
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        byte cr = line[o], cg = channels >= 3 ? line[o + 1] : cr, cb = channels >= 3 ? line[o + 2] : cr, ca = channels == 4 ? line[o + 3] : (byte)255;
                        pixels[(h - 1 - row) * w + x] = new Color32(cr, cg, cb, ca);
                    }
                    prev = line;
                }
                tex.Load(w, h, pixels);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException) { return false; }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        private static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        // JPEG files: the size is read from the frame header; the picture itself is not decoded, so its pixels stay blank.
        private static bool LoadJpeg(Texture2D tex, byte[] b, bool markNonReadable)
        {
            for (int pos = 2; pos + 9 < b.Length && b[pos] == 0xFF; pos += 2 + (b[pos + 2] << 8 | b[pos + 3]))
            {
                if (b[pos + 1] is < 0xC0 or > 0xC3) continue;
                int h = b[pos + 5] << 8 | b[pos + 6], w = b[pos + 7] << 8 | b[pos + 8];
                if (w <= 0 || h <= 0) return false;
                tex.Load(w, h, new Color[w * h]);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            return false;
        }

        private static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc(head.Skip(4).Concat(data)));
            s.Write(crc);
        }
        private static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }
    }
}
