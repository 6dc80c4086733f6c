using System.Collections.Generic;
using UnityEngine;
using LitJson;

/// <summary>
/// The start, on UI Root: counts launches, opens the local store, connects to the game server,
/// queues the starter gifts and opens the panels that OPEN_PANEL names, the main map first.
/// </summary>
public class MainController : MonoBehaviour
{
    public static MainController instObj;
    /// <summary>The launches so far, this one included.</summary>
    public static int startCount;

    public string host = "127.0.0.1";
    public int port = 9000;

    private Dictionary<string, GameObject> cachedPanels = new Dictionary<string, GameObject>();
    private GameObject uploadMask;

    void Awake()
    {
        instObj = this;
        startCount = PlayerPrefs.GetInt("startCount") + 1;
        PlayerPrefs.SetInt("startCount", startCount);
    }

    void Start()
    {
        SqliteManager.Instance.Open();
        ClientSocket.inst.Connect(host, port);
        if (ClientSocket.inst.Connected)
        {
            FriendManager.requestFriendList();
        }
        if (UserModel.get_new_gift != 1)
        {
            foreach (GiftData gift in ResourceManager.LoadConfig<GiftData[]>("newgift"))
            {
                NewGift.SetNewGift(gift.type, gift.num);
            }
        }
        EventDispatcher.Instance().addEventListener(ModuleEvent.OPEN_PANEL, OnOpenPanel);
        OpenPanelEvent e = new OpenPanelEvent();
        e.eventName = ModuleEvent.OPEN_PANEL;
        e.path = "mainmap";
        e.isChche = true;
        EventDispatcher.Instance().DispatchEvent(e);
    }

    void Update()
    {
        ClientSocket.inst.Update();
    }

    private void OnOpenPanel(EventBase eb)
    {
        OpenPanelEvent e = (OpenPanelEvent)eb;
        GameObject panel;
        if (cachedPanels.TryGetValue(e.path, out panel) && panel)
        {
            panel.SetActive(true);
            return;
        }
        panel = ResourceManager.inst.InstantiatePrefab("gui/" + e.path, transform);
        if (e.isChche)
        {
            cachedPanels[e.path] = panel;
        }
    }

    /// <summary>Starts the stage: the main map is hidden and the battle opens.</summary>
    public void StartClick(int level)
    {
        GameController.SceneID = level;
        LogicController.instObj.gameObject.SetActive(false);
        OpenPanelEvent e = new OpenPanelEvent();
        e.eventName = ModuleEvent.OPEN_PANEL;
        e.path = "battle";
        EventDispatcher.Instance().DispatchEvent(e);
    }

    /// <summary>Shows a wait mask with the text until CompleteUploadData.</summary>
    public void StartUploadData(string text)
    {
        if (uploadMask == null)
        {
            uploadMask = ResourceManager.inst.InstantiatePrefab("gui/waitmask", transform);
        }
        uploadMask.SetActive(true);
        uploadMask.transform.Find("txt").GetComponent<UILabel>().text = text;
    }

    public void CompleteUploadData()
    {
        if (uploadMask != null)
        {
            uploadMask.SetActive(false);
        }
    }
}

public class ResourceManager
{
    public static ResourceManager inst = new ResourceManager();

    /// <summary>Instantiates the prefab at path under parent; a prefab already loaded may be handed in.</summary>
    public GameObject InstantiatePrefab(string path, Transform parent, Object prefab = null)
    {
        return (GameObject)Object.Instantiate(prefab ?? Resources.Load(path), parent);
    }

    /// <summary>Reads config/name.json.</summary>
    public static T LoadConfig<T>(string name)
    {
        return JsonMapper.ToObject<T>(((TextAsset)Resources.Load("config/" + name)).text);
    }
}

/// <summary>On UI Root: plays sounds through its AudioSource.</summary>
public class MusicManager : MonoBehaviour
{
    public static MusicManager instObj;

    void Awake()
    {
        instObj = this;
    }

    public void PlaySound(string path, bool flag = false)
    {
        GetComponent<AudioSource>().PlayOneShot(Resources.Load<AudioClip>(path));
    }
}

public class PopManager
{
    /// <summary>Shows gui/notice with string id, formatted with the args.</summary>
    public static void showNotice(int id, object[] args = null)
    {
        GameObject notice = ResourceManager.inst.InstantiatePrefab("gui/notice", MainController.instObj.transform);
        string text = StringTable.inst.getString(id);
        notice.transform.Find("txt").GetComponent<UILabel>().text = args == null ? text : string.Format(text, args);
    }
}

public class StringTable
{
    public static StringTable inst = new StringTable();
    private Dictionary<string, string> strings;

    public string getString(int id)
    {
        if (strings == null)
        {
            strings = ResourceManager.LoadConfig<Dictionary<string, string>>("strings");
        }
        return strings[id.ToString()];
    }
}

public class Console
{
    /// <summary>Writes a log line.</summary>
    public static void print(object message)
    {
        System.Console.Error.WriteLine(message);
    }
}
