// The host example: it does Unity's part and no more. It builds the start scene, sets the data
// folder, then runs frames while it reads typed commands: click, send, drag, wait, show, quit.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public static class Host
{
    /// <summary>Usage: Example DATA_FOLDER [PORT [HOST]]; the game server defaults to this machine, port 9000.</summary>
    public static void Main(string[] args)
    {
        BuildScene(args[0], args.Length > 1 ? int.Parse(args[1]) : 9000, args.Length > 2 ? args[2] : "127.0.0.1");
        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            System.Console.WriteLine("> " + line);
            System.Console.Write(Run(line));
        }
    }

    /// <summary>The start scene: UI Root with UIRoot, MainController, MusicManager and an AudioSource; then its first frames.</summary>
    public static GameObject BuildScene(string dataFolder, int port, string host = "127.0.0.1")
    {
        Directory.CreateDirectory(dataFolder);
        Application.persistentDataPath = dataFolder;
        GameObject root = new GameObject("UI Root");
        root.AddComponent<UIRoot>();
        MainController main = root.AddComponent<MainController>();
        main.host = host;
        main.port = port;
        root.AddComponent<MusicManager>();
        root.AddComponent<AudioSource>();
        // The first frame starts the game and opens the main map, the second starts the map.
        Engine.RunFrame();
        Engine.RunFrame();
        return root;
    }

    /// <summary>Runs one command and the frames it takes; returns what it prints.</summary>
    public static string Run(string line)
    {
        string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        if (words.Length == 0) return "";
        if (words[0] == "wait")
        {
            for (float t = 0; t < float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture); t += 1f / 30)
            {
                Engine.RunFrame();
                Thread.Sleep(33);
            }
            return "";
        }
        if (words[0] == "show")
        {
            StringBuilder text = new StringBuilder();
            foreach (GameObject go in words.Length > 1 ? new[] { Find(words[1]) } : Engine.Roots())
            {
                if (go != null) Show(go.transform, 0, text);
            }
            return text.ToString();
        }
        GameObject target = words.Length > 1 ? Find(words[1]) : null;
        if (target == null) return "no active object " + (words.Length > 1 ? words[1] : "") + "\n";
        if (words[0] == "click")
        {
            target.SendMessage("OnClick");
        }
        else if (words[0] == "send")
        {
            target.SendMessage(words[2], words.Skip(3).ToArray<object>());
        }
        else if (words[0] == "drag")
        {
            // The end of a drag keeps the content within its bounds, then tells the listener.
            UIScrollView view = target.GetComponent<UIScrollView>();
            float y = target.transform.localPosition.y + float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
            y = System.Math.Max(-view.getMaxMove(), System.Math.Min(view.getMaxMove(), y));
            view.MoveRelative(new Vector3(0, y - target.transform.localPosition.y));
            if (view.onStoppedMoving != null) view.onStoppedMoving();
        }
        else
        {
            return "unknown command " + words[0] + "\n";
        }
        Engine.RunFrame();
        return "";
    }

    /// <summary>An active object by its path from a root, as GameObject.Find; NAME[N] is the N-th child of that name, from 1.</summary>
    public static GameObject Find(string path)
    {
        string[] parts = path.Split('/');
        foreach (GameObject root in Engine.Roots().Where(go => go.name == parts[0]))
        {
            Transform t = root.transform;
            foreach (string part in parts.Skip(1))
            {
                Match m = Regex.Match(part, @"^(.*)\[(\d+)\]$");
                t = t.Cast<Transform>().Where(c => c.name == (m.Success ? m.Groups[1].Value : part)).Skip(m.Success ? int.Parse(m.Groups[2].Value) - 1 : 0).FirstOrDefault();
                if (t == null) break;
            }
            if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
        }
        return null;
    }

    /// <summary>The screen: active objects, their local positions and what their widgets show.</summary>
    private static void Show(Transform t, int depth, StringBuilder text)
    {
        if (!t.gameObject.activeSelf) return;
        text.Append(new string(' ', depth * 2)).Append(t.name).Append(" (").Append(Mathf.Abs(t.localPosition.x) < 0.01f ? 0 : t.localPosition.x).Append(',').Append(t.localPosition.y).Append(')');
        UILabel label = t.GetComponent<UILabel>();
        if (label != null) text.Append(" text=\"").Append(label.text).Append('"');
        UISprite sprite = t.GetComponent<UISprite>();
        if (sprite != null && sprite.spriteName != "") text.Append(" sprite=").Append(sprite.spriteName);
        if (sprite != null && sprite.alpha != 1) text.Append(" alpha=").Append(sprite.alpha);
        UIToggle toggle = t.GetComponent<UIToggle>();
        if (toggle != null) text.Append(" toggle=").Append(toggle.value ? "on" : "off");
        Animator animator = t.GetComponent<Animator>();
        if (animator != null && animator.enabled) text.Append(" anim=").Append(animator.state ?? "on");
        UIPanel panel = t.GetComponent<UIPanel>();
        if (panel != null && panel.clipping != UIDrawCall.Clipping.None) text.Append(" clip=").Append(panel.clipping);
        if (panel != null && panel.clipping == UIDrawCall.Clipping.TextureMask) Open(panel.clipTexture, text);
        AudioSource audio = t.GetComponent<AudioSource>();
        if (audio != null) text.Append(" sounds=").Append(audio.played.Count);
        text.Append('\n');
        foreach (Transform child in t) Show(child, depth + 1, text);
    }

    /// <summary>Where a texture mask is clear, as rectangles in the root's units: a pixel is 4 units, the mask centred on the root.</summary>
    private static void Open(Texture2D mask, StringBuilder text)
    {
        bool[,] done = new bool[mask.width, mask.height];
        System.Func<int, int, bool> open = (x, y) => x < mask.width && y < mask.height && !done[x, y] && mask.GetPixel(x, y).a == 0;
        for (int y = 0; y < mask.height; y++)
        {
            for (int x = 0; x < mask.width; x++)
            {
                if (!open(x, y)) continue;
                int right = x, top = y;
                while (open(right + 1, y)) right++;
                while (Enumerable.Range(x, right - x + 1).All(i => open(i, top + 1))) top++;
                for (int j = y; j <= top; j++)
                {
                    for (int i = x; i <= right; i++) done[i, j] = true;
                }
                text.Append(" open=(").Append((x - mask.width / 2) * 4).Append(',').Append((y - mask.height / 2) * 4).Append(")-(").Append((right - mask.width / 2) * 4).Append(',').Append((top - mask.height / 2) * 4).Append(')');
            }
        }
    }
}
