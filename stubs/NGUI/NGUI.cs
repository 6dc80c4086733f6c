// Small replacement for the NGUI widgets that the scripts use: the members they call, written from
// those calls. Widgets keep their state (text, sprite, toggle, clip texture); nothing is drawn.
using UnityEngine;

public class UIRoot : MonoBehaviour
{
}

public class UILabel : MonoBehaviour
{
    public string text = "";
}

public class UISprite : MonoBehaviour
{
    public string spriteName = "";
    public float alpha = 1;
}

public class UITexture : MonoBehaviour
{
    public int width = 720;
}

public class UIDrawCall
{
    public enum Clipping { None, TextureMask }
}

public class UIPanel : MonoBehaviour
{
    public Texture2D clipTexture;
    public UIDrawCall.Clipping clipping;
}

/// <summary>A click (the OnClick message) calls onClick.</summary>
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public VoidDelegate onClick;

    public static UIEventListener Get(GameObject go)
    {
        return go.GetComponent<UIEventListener>() ?? go.AddComponent<UIEventListener>();
    }

    void OnClick()
    {
        if (onClick != null) onClick(gameObject);
    }
}

/// <summary>A click sends functionName to the target, as the inspector wires it.</summary>
public class UIButtonMessage : MonoBehaviour
{
    public GameObject target;
    public string functionName;

    void OnClick()
    {
        (target ?? gameObject).SendMessage(functionName, gameObject);
    }
}

/// <summary>A click turns the toggle on; turning one on turns off the others of its group. Each set shows or hides its toggled objects.</summary>
public class UIToggle : MonoBehaviour
{
    public int group;
    private bool isOn;

    public bool value
    {
        get { return isOn; }
        set
        {
            Set(value);
            if (!value || group == 0) return;
            foreach (UIToggle t in FindObjectsOfType<UIToggle>())
            {
                if (t != this && t.group == group) t.Set(false);
            }
        }
    }

    private void Set(bool on)
    {
        isOn = on;
        UIToggledObjects toggled = GetComponent<UIToggledObjects>();
        if (toggled == null) return;
        foreach (GameObject go in toggled.activate) go.SetActive(on);
    }

    void OnClick()
    {
        value = true;
    }
}

/// <summary>Objects shown while the toggle on the same object is on, and hidden while it is off.</summary>
public class UIToggledObjects : MonoBehaviour
{
    public GameObject[] activate;
}

public class UIScrollView : MonoBehaviour
{
    public delegate void OnDragNotification();
    public OnDragNotification onStoppedMoving;
    /// <summary>How far the content may move up or down from the centre.</summary>
    public float maxMove;

    public float getMaxMove()
    {
        return maxMove;
    }

    public void MoveRelative(Vector3 relative)
    {
        transform.localPosition = transform.localPosition + relative;
    }
}

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;
}

/// <summary>Moves its object from "from" to "to" over the duration, a frame at a time.</summary>
public class TweenPosition : MonoBehaviour
{
    public Vector3 from;
    public Vector3 to;
    public float duration = 1;
    private float factor;

    public static TweenPosition Begin(GameObject go, float duration, Vector3 pos)
    {
        TweenPosition tween = go.GetComponent<TweenPosition>() ?? go.AddComponent<TweenPosition>();
        tween.from = go.transform.localPosition;
        tween.to = pos;
        tween.duration = duration;
        tween.factor = 0;
        tween.enabled = true;
        return tween;
    }

    public void ResetToBeginning()
    {
        factor = 0;
        transform.localPosition = from;
    }

    public void PlayForward()
    {
        enabled = true;
    }

    void Update()
    {
        factor = System.Math.Min(1, factor + Time.deltaTime / duration);
        transform.localPosition = from + (to - from) * factor;
        if (factor >= 1) enabled = false;
    }
}
