using System.Collections.Generic;

public class EventBase
{
    public string eventName;
    public object eventValue;
}

public class OpenPanelEvent : EventBase
{
    /// <summary>The panel's prefab under gui/.</summary>
    public string path;
    /// <summary>A cached panel is kept when closed and shown again rather than made anew.</summary>
    public bool isChche;
    public object param;
}

/// <summary>The names of the game's events.</summary>
public class ModuleEvent
{
    public const string OPEN_PANEL = "OPEN_PANEL";
    public const string PLAYER_CHANGE = "PLAYER_CHANGE";
    public const string BATTLE_CHANGE = "BATTLE_CHANGE";
    public const string BATTLE_RESTART = "BATTLE_RESTART";
    public const string FRIEND_CHANGE = "FRIEND_CHANGE";
    public const string ON_WORLD_OPEN = "ON_WORLD_OPEN";
    public const string CLOSE_SHOW_HAND = "CLOSE_SHOW_HAND";
    /// <summary>Carries the Int32 command that failed.</summary>
    public const string NETDISCONNECTED = "NETDISCONNECTED";
    public const string MAIL_LIST = "MAIL_LIST";
    public const string MAIL_LIST_DB = "MAIL_LIST_DB";
    public const string MAIL_OPERATE = "MAIL_OPERATE";
    /// <summary>Carries the int count of mails.</summary>
    public const string MAIL_COUNT_CHANGED = "MAIL_COUNT_CHANGED";
}

public class EventDispatcher
{
    public delegate void EventHandler(EventBase e);

    private static EventDispatcher instance;
    private Dictionary<string, List<EventHandler>> listeners = new Dictionary<string, List<EventHandler>>();

    public static EventDispatcher Instance()
    {
        if (instance == null) instance = new EventDispatcher();
        return instance;
    }

    public void addEventListener(string eventName, EventHandler handler)
    {
        List<EventHandler> list;
        if (!listeners.TryGetValue(eventName, out list))
        {
            list = new List<EventHandler>();
            listeners[eventName] = list;
        }
        if (!list.Contains(handler)) list.Add(handler);
    }

    public void removeEventListener(string eventName, EventHandler handler)
    {
        List<EventHandler> list;
        if (listeners.TryGetValue(eventName, out list)) list.Remove(handler);
    }

    public void DispatchEvent(string eventName, object eventValue)
    {
        DispatchEvent(new EventBase { eventName = eventName, eventValue = eventValue });
    }

    /// <summary>A listener may add or remove listeners meanwhile; one removed before its turn is skipped.</summary>
    public void DispatchEvent<T>(T e) where T : EventBase
    {
        List<EventHandler> list;
        if (!listeners.TryGetValue(e.eventName, out list)) return;
        foreach (EventHandler handler in list.ToArray())
        {
            if (list.Contains(handler)) handler(e);
        }
    }
}
