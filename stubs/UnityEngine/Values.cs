// Stand-in for Unity's value types and static services (time, input, screen, maths, images), written
// from the mod's calls. AstarPath stands in for the pathfinding package: no graph is active here.
using System;
using System.Collections.Generic;
using System.Linq;

public class AstarPath : UnityEngine.MonoBehaviour
{
    public static AstarPath active = null;
}

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;

        public override string ToString() => $"({x}, {y}) {width}x{height}";
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public struct Color
    {
        public static Color black => new Color();
    }

    public enum TextAnchor
    {
        UpperCenter,
    }

    public enum KeyCode
    {
        LeftControl,
        RightControl,
        LeftShift,
        RightShift,
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min is greater than max, whereas Unity's Mathf.Clamp returns a
        /// value instead.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random s_Random = new System.Random();

        public static int Range(int min, int max) => s_Random.Next(min, max);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        private static HashSet<string> s_Held = new HashSet<string>();

        /// <summary>Host side: the keys held during the next frame ("ctrl", "shift" or a key name).</summary>
        public static void Hold(params string[] keys)
        {
            s_Held = new HashSet<string>(keys.Select(k => k == "ctrl" ? "LeftControl" : k == "shift" ? "LeftShift" : k));
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key.ToString());
        /// <summary>
        /// Unity's GetKeyDown is true only on the frame the key goes down. Here it is true whenever
        /// the name is in the held set, which is the same test GetKey makes.
        /// </summary>
        public static bool GetKeyDown(string name) => s_Held.Contains(name);
    }

    public class Camera
    {
        public static Camera main { get; internal set; } = new Camera();

        /// <summary>The host's screen size.</summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;
    }

    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("[Unity] OpenURL " + url);
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>True for PNG data, taking the size from its header.</summary>
        public bool LoadImage(byte[] data)
        {
            // This stub accepts only PNG and reads just its size; Unity's LoadImage also takes JPG
            // and loads the pixels.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (rect.xMax > texture.width || rect.yMax > texture.height)
                return null;
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
