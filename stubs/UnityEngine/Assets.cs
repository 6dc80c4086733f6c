// Plain stand-in for Unity's assets: textures kept as pixels, an Animator that remembers the state
// it plays, blank sound clips (the art is missing), an AudioSource that records what it played,
// PlayerPrefs in a file of the data folder, and Resources.Load over the Resources folder.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return pixels[y * width + x];
        }

        public void Apply()
        {
        }
    }

    public class Animator : Behaviour
    {
        public string state;

        public void Play(string stateName)
        {
            state = stateName;
        }
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public List<string> played = new List<string>();

        public void PlayOneShot(AudioClip clip)
        {
            played.Add(clip.name);
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Values.TryGetValue(key, out string v) ? v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return HasKey(key) ? int.Parse(GetString(key)) : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }
    }

    public static class Resources
    {
        /// <summary>The folder that holds the game's Resources, copied beside the program.</summary>
        public static string folder = Path.Combine(System.AppContext.BaseDirectory, "Resources");

        /// <summary>A config (.json) as a TextAsset, or a prefab (.prefab); null when there is neither.</summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(folder, path);
            if (File.Exists(file + ".json")) return new TextAsset { name = path, text = File.ReadAllText(file + ".json") };
            if (!File.Exists(file + ".prefab")) return null;
            string[] lines = File.ReadAllLines(file + ".prefab");
            return new GameObject(Path.GetFileName(path), lines);
        }

        /// <summary>As Load; a sound is a blank clip named by its path, since the art is missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(AudioClip)) return (T)(Object)new AudioClip { name = path };
            return Load(path) as T;
        }
    }
}
