using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One element choice in the "request boosters" window.
/// </summary>
public class GuildBoosterButton : MonoBehaviour
{
    public Image icon;

    public Card.ECardElement Element
    {
        set { icon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(value); }
    }
}
