/*
 * Drives the out-of-keys dialog. Refresh picks the localised texts, price and buy button based on
 * whether this is the gauntlet and whether Gauntlet.DO_ALLOW_BUY_KEYS permits buying. Update then
 * formats the key text again every frame so the cooldown stays current. Until Refresh runs,
 * isGauntlet is false and the per-frame update does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;

public class BuyMoreKeysUI : MonoBehaviour
{
    public Button okButton;
    public Button buyKeyButton;
    [FormerlySerializedAs("buyKeyText")]
    public TextMeshProUGUI keyText;
    public TextMeshProUGUI keyPriceText;
    public TextMeshProUGUI okText;

    private string localLoreTextRaw;
    private bool isGauntlet;

    public void Refresh(bool isGauntlet)
    {
        this.isGauntlet = isGauntlet;
        okText.text = (isGauntlet && !Gauntlet.DO_ALLOW_BUY_KEYS ? "FE_OK" : "FE_NO").Localise();
        keyPriceText.text = (isGauntlet ? SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost : 0).ToString();
        buyKeyButton.gameObject.SetActive((!isGauntlet || Gauntlet.DO_ALLOW_BUY_KEYS));
        localLoreTextRaw = (isGauntlet && !Gauntlet.DO_ALLOW_BUY_KEYS ? "GAUNTLET_NOT_ENOUGH_KEYS" : "GAUNTLET_BUY_MORE_KEYS").Localise();
        // The first placeholder gets the "c" format specifier before the pattern is cached for
        // UpdateCountdown.
        if (localLoreTextRaw.IndexOf("{0}") != -1)
        {
            localLoreTextRaw = localLoreTextRaw.Replace("{0}", "{0:c}");
        }
        UpdateCountdown();
    }

    void Update()
    {
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        if (!isGauntlet)
        {
            return;
        }
        // The cached pattern decides the arguments: a {1 placeholder receives the cooldown and the
        // floor's gem cost, {0 only the cooldown; otherwise the text is shown as it is.
        if (localLoreTextRaw.IndexOf("{1") != -1)
        {
            keyText.text = String.Format(localLoreTextRaw, SingletonConfig<Gauntlet>.Instance.CooldownTimeString(), SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost.ToString());
        } else if (localLoreTextRaw.IndexOf("{0") != -1)
        {
            keyText.text = String.Format(localLoreTextRaw, SingletonConfig<Gauntlet>.Instance.CooldownTimeString());
        } else
        {
            keyText.text = localLoreTextRaw;
        }
    }

}
