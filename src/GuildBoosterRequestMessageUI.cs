/*
 * Shows one guild booster request: setting BoosterRequest rewires the donate and view buttons to
 * it, works out its age from server time, and refreshes the donation count, element icon and
 * button visibility. The age is shown through GuildChatBase's lifeTime, UpdateTimeStamp and
 * GetTimeStamp.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A booster request in the guild chat: who asks, for which element, how many were given; donate or
/// view buttons.
/// </summary>
public class GuildBoosterRequestMessageUI : GuildChatBase
{
    public Text playerName;
    public Text donationsText;
    public Image elementIcon;
    public Button donateButton;
    public Button viewButton;

    private GuildController.ChatItemBoosterRequest boosterRequest;

    public string PlayerName
    {
        set { playerName.text = value; }
    }

    public GuildController.ChatItemBoosterRequest BoosterRequest
    {
        get { return boosterRequest; }
        set
        {
            boosterRequest = value;
            donateButton.onClick.RemoveAllListeners();
            // The listeners read the field when clicked, so they act on whichever request is set
            // at that moment.
            donateButton.onClick.AddListener(() => Singleton<GuildUI>.Instance.guildInfo.PopulateDonateBoosterWindow(boosterRequest.Request));
            viewButton.onClick.RemoveAllListeners();
            viewButton.onClick.AddListener(() => Singleton<GuildUI>.Instance.guildInfo.PopulateViewDonationWindow(boosterRequest.Request, false));
            // Server seconds are scaled to milliseconds to match TimeStamp; e.g. server time 1000
            // s and a stamp of 990000 ms give an age of 10 s.
            lifeTime = System.TimeSpan.FromMilliseconds((SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000L) - boosterRequest.TimeStamp);
            RefreshUI();
        }
    }

    /// <summary>
    /// Another member's request, still short of cards, that the server has registered.
    /// </summary>
    public bool CanDonateTo()
    {
        GuildBoosterCardRequest request = boosterRequest.Request;
        // True only for another player's request that has a server id and fewer donations than
        // numberOfBoostersToRequest.
        return request.playerId != Singleton<Session>.Instance.PlayerId && request.id != null &&
            request.donations.Count < SingletonConfig<GuildController>.Instance.numberOfBoostersToRequest;
    }

    public void RefreshUI()
    {
        GuildBoosterCardRequest request = boosterRequest.Request;
        donationsText.text = string.Format("{0}/{1}", request.donations.Count, SingletonConfig<GuildController>.Instance.numberOfBoostersToRequest);
        elementIcon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(request.element);
        donateButton.gameObject.SetActive(CanDonateTo());
        // View is shown only to the requester, once at least one donation has come in.
        viewButton.gameObject.SetActive(request.playerId == Singleton<Session>.Instance.PlayerId && request.donations.Count > 0);
        UpdateTimeStamp();
    }

    protected override long GetTimeStamp()
    {
        // 0 until a request is set.
        return boosterRequest != null ? boosterRequest.TimeStamp : 0L;
    }
}
