using UnityEngine;
using UnityEngine.UI;

// One element choice in the "request boosters" window.
public class GuildBoosterButton : MonoBehaviour
{
    public Image icon;

    public Card.ECardElement Element
    {
        set { icon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(value); }
    }
}
