using UnityEngine;

/// <summary>On effect/getresource: shows a gain at a position, then removes itself.</summary>
public class GetResourceEffect : MonoBehaviour
{
    public static GetResourceEffect instObj;
    public UISprite icon;
    public UILabel num;

    void Awake()
    {
        instObj = this;
    }

    /// <summary>type: 1 rmb, 2 money, 3 energy.</summary>
    public void getResource(int type, int count, Vector3 position)
    {
        icon.spriteName = new string[] { "", "rmb", "money", "energy" }[type];
        num.text = "+" + count;
        transform.localPosition = position;
        Invoke("Remove", 1);
    }

    private void Remove()
    {
        Destroy(gameObject);
    }
}
