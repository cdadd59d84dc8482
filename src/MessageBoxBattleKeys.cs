/*
 * Keeps a battle-key purchase popup in step with the active guild war by rebuilding its texts and
 * button handlers every frame. It offers one key and, unless exactly one remains, a second choice
 * that buys every remaining key at once. Either purchase closes the popup, and destroying the
 * popup clears the controller's reference to it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxBattleKeys : MonoBehaviour {
  public TextMeshProUGUI Description;
  public TextMeshProUGUI KeysRemaining;
  public TextMeshProUGUI TimeRemaining;
  public Button SingleKeyBuyButton;
  public TextMeshProUGUI SingleKeyCount;
  public TextMeshProUGUI SingleKeyBuyAmount;
  public Button MaxKeyBuyButton;
  public TextMeshProUGUI MaxKeyCount;
  public TextMeshProUGUI MaxKeyBuyAmount;
  public GameObject MaxKeyLayout;

  void OnDestroy() {
    SingletonConfig<GuildWarController>.Instance.BattleKeysPopupInstance = null;
  }

  void Update() {
    GuildWarEvent activeEvent = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent;
    // With no active war the popup keeps whatever it showed last.
    if (activeEvent == null) {
      return;
    }

    // Example: a cap of 5 with 2 already bought leaves 3, so the max option buys 3 keys for three
    // times the single-key gem cost.
    int keysRemaining = activeEvent.maximumPurchasableBattleKeys - Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar;

    string timeRemaining = RealtimeManager.TimeSpanToString(new System.TimeSpan(0, 0, SingletonConfig<GuildWarController>.Instance.SecondsToEndOfWar));

    Description.text = string.Format("GUILD_WARS_BUY_MORE_KEYS_DESC".Localise(), activeEvent.maximumPurchasableBattleKeys);
    KeysRemaining.text = string.Format("GUILD_WARS_REMAINING_KEYS".Localise(), keysRemaining);
    TimeRemaining.text = string.Format("GUILD_WARS_REMAINING_WAR_DURATION".Localise(), timeRemaining);

    SingleKeyBuyAmount.text = SingletonConfig<GuildWarController>.Instance.battleKeyGemsCost.ToString();
    SingleKeyCount.text = string.Format("GUILD_WARS_KEY_COUNT".Localise(), 1);

    // Listeners are removed before being re-added because this runs every frame; otherwise each
    // frame would stack another purchase handler.
    SingleKeyBuyButton.onClick.RemoveAllListeners();
    SingleKeyBuyButton.onClick.AddListener(() => {
      SingletonConfig<GuildWarController>.Instance.PurchaseBattleKeys(1);
      Close();
    });

    // With one key left the max option would duplicate the single one, so it is hidden.
    if (keysRemaining == 1) {
      MaxKeyLayout.SetActive(false);
    } else {
      MaxKeyLayout.SetActive(true);

      MaxKeyBuyAmount.text = (SingletonConfig<GuildWarController>.Instance.battleKeyGemsCost * keysRemaining).ToString();
      MaxKeyCount.text = string.Format("GUILD_WARS_KEY_COUNT".Localise(), keysRemaining);

      MaxKeyBuyButton.onClick.RemoveAllListeners();
      MaxKeyBuyButton.onClick.AddListener(() => {
        // Buys the keysRemaining value captured in this frame.
        SingletonConfig<GuildWarController>.Instance.PurchaseBattleKeys(keysRemaining);
        Close();
      });
    }
  }

  public void Close() {
    Destroy(gameObject);
  }
}
