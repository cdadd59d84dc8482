using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;

/// <summary>
/// Shows the VIP time status each frame. It sets the active or inactive label, a countdown, a fill
/// bar of time left against total time, and an activate or prolong button label. The button opens
/// the VIP activation panel inside the shop UI layer.
/// </summary>
public class VIPTimeUI : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI status;

    [SerializeField] TextMeshProUGUI timer;
    [SerializeField] GameObject timerGroup;
    [SerializeField] Image timerProgress;
    
    [SerializeField] TextMeshProUGUI buttonText;
    [SerializeField] Button button;

    [SerializeField] ActivateVIPUI activateVIPUIPrefab;

    void OnEnable()
    {
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(delegate { ShowActivateUI(); });
    }

    void ShowActivateUI()
    {
        Instantiate(activateVIPUIPrefab.gameObject).transform.SetParent(Singleton<FrontEnd>.Instance.ShopUILayer, false);
    }
    
    /// <summary>
    /// All values are read from the VIP component every frame, so the display follows each
    /// Decrement.
    /// </summary>
    void Update()
    {
        int seconds_left = SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft;
        
        status.text = seconds_left > 0 ? "CAMPAIGN_PREMIUM_TIME_ACTIVE".Localise() : "VIP_TIME_INACTIVE".Localise();

        timer.text = TimeSpan.FromSeconds(seconds_left).ToPrettyString();
        buttonText.text = seconds_left > 0 ? "VIP_TIME_PROLONG".Localise() : "VIP_TIME_ACTIVATE".Localise();
        // The fill is the fraction of time left. For example, 1800 of 3600 seconds fills half the
        // bar.
        timerProgress.fillAmount = (float)seconds_left / SingletonConfig<Shop>.Instance.GetComponent<VIP>().TotalSeconds;
        // The timer group is shown only while VIP time remains.
        if (seconds_left > 0)
            timerGroup.SetActive(true);
        else
            timerGroup.SetActive(false);
    }
}
