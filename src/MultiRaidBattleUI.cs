/*
 * A panel for choosing how many times to repeat a dungeon, then raiding or autobattling that many
 * runs. Setting Dungeon caches its sequence and resets the count to 1, and the plus and minus
 * buttons keep the count between 1 and MaxNumberOfRuns. Every frame Update redraws the count, the
 * total stamina cost and the raid-ticket count, coloured by whether the player has enough. The tap
 * handlers check requirements and either open a stamina offer or message box, or write the count
 * to DungeonFlow.NumberOfRuns and start through dungeonsUI. Dungeon must be set before Update
 * runs, or an error is logged each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using TMPro;

public class MultiRaidBattleUI : ConfigResource
{
  public Button dismissButton;
  public TextMeshProUGUI amountSelected;
  public Button minusButton;
  public Button plusButton;
  public TextMeshProUGUI raidTickets;
  public TextMeshProUGUI raidButtonBattleKeys;
  public TextMeshProUGUI autobattleButtonKeys;
  public Button raidButton;
  public Button autobattleButton;

  /// <summary>
  /// Base run cap read from JSON; the effective cap adds the VIP bonus.
  /// </summary>
  [JsonProperty]
  public int maxNumberOfRuns;

  public Color enoughKeysColor;
  public Color notEnoughKeysColor;

  public int MaxNumberOfRuns
  {
    get
    {
      // Base plus VIP extra runs, e.g. 5 + 2 = 7.
      return maxNumberOfRuns + SingletonConfig<Shop>.Instance.GetComponent<VIP>().ExtraCampaignMultiRuns;
    }
  }

  public DungeonBase Dungeon
  {
    get
    {
      return dungeon;
    }
    set
    {
      dungeon = value;
      dungeonSequence = SingletonConfig<DungeonManager>.Instance.GetSequence(dungeon);
      amount = 1;
    }
  }
  int amount;
  DungeonBase dungeon;
  DungeonSequence dungeonSequence;

  void Start()
  {
    // Clearing first means these handlers replace any listeners set on the prefab rather than
    // adding to them.
    dismissButton.onClick.RemoveAllListeners();
    dismissButton.onClick.AddListener(delegate () { Destroy(gameObject); });

    minusButton.onClick.RemoveAllListeners();
    minusButton.onClick.AddListener(delegate () { DecrementAmount(); });
    plusButton.onClick.RemoveAllListeners();
    plusButton.onClick.AddListener(delegate () { IncrementAmount(); });

    raidButton.onClick.RemoveAllListeners();
    raidButton.onClick.AddListener(delegate () { OnTapRaid(); });
    autobattleButton.onClick.RemoveAllListeners();
    autobattleButton.onClick.AddListener(delegate { OnTapAutobattle(); });
  }

  int GetStaminaCost()
  {
    // Per-run cost comes from the sequence at the current difficulty unless the dungeon overrides
    // it, then is multiplied by the count, e.g. 6 × 3 = 18.
    int n = dungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
    if (dungeon.overrideStaminaCost)
    {
      n = dungeon.staminaCost;
    }
    n *= amount;
    return n;
  }

  void Update()
  {
    if (dungeon == null || dungeonSequence == null)
    {
      Debug.LogError("No dungeon setup");
      return;
    }

    amountSelected.text = amount.ToString();

    // Compared with the base cap, not MaxNumberOfRuns, so only counts reachable through the VIP
    // bonus show green.
    if (amount > maxNumberOfRuns)
    {
      amountSelected.text = string.Format("<color=#00ff00>{0}</color>", amount);
    }

    int staminaCost = GetStaminaCost();
    raidButtonBattleKeys.text = staminaCost.ToString();
    autobattleButtonKeys.text = staminaCost.ToString();

    Color textColor = Singleton<Session>.Instance.Player.Stamina < staminaCost ? notEnoughKeysColor : enoughKeysColor;
    raidButtonBattleKeys.color = textColor;
    autobattleButtonKeys.color = textColor;

    raidTickets.text = amount.ToString();

    // One raid ticket is needed per run.
    raidTickets.color = Singleton<Session>.Instance.Player.RaidKeys < amount ? notEnoughKeysColor : enoughKeysColor;
  }

  void IncrementAmount()
  {
    amount++;
    // The cap is read on each press, so a change in the VIP bonus applies to the next press.
    if (amount > MaxNumberOfRuns)
    {
      amount = MaxNumberOfRuns;
    }
  }

  void DecrementAmount()
  {
    amount--;
    if (amount < 1)
    {
      amount = 1;
    }
  }

  bool CanMultiAutobattle()
  {
    // Autobattle needs a full team, the "CanAutoBattle" onboarding step and enough stamina; raid
    // tickets are not checked.
    if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
    {
      return false;
    }

    if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
    {
      return false;
    }

    return Singleton<Session>.Instance.Player.Stamina >= GetStaminaCost();
  }

  void OnTapAutobattle()
  {
    if (!CanMultiAutobattle())
    {
      // Too little stamina opens the offer; otherwise the block came from the team or onboarding
      // check, and both show the same locked message.
      if (Singleton<Session>.Instance.Player.Stamina < GetStaminaCost())
      {
        SingletonConfig<Globals>.Instance.OpenStaminaOffer(true);
      }
      else
      {
        Singleton<MessageBoxManager>.Instance.Enqueue("DC_AUTO_BATTLE_LOCKED".Localise(), true,
          new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
      }

      return;
    }

    // The run count must be stored before dungeonsUI starts the battle.
    Singleton<DungeonFlow>.Instance.NumberOfRuns = amount;
    Singleton<FrontEnd>.Instance.dungeonsUI.WantsToAutoBattle = true;
    Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
  }

  bool CanMultiRaid()
  {
    if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
    {
      return false;
    }

    // Without a dungeon no raid is possible.
    if (Dungeon)
    {
      if (Singleton<Session>.Instance.Player.RaidKeys >= amount && Singleton<Session>.Instance.Player.Stamina >= GetStaminaCost())
      {
        return true;
      }

      return false;
    }
    return false;
  }

  public void OnTapRaid()
  {
    if (!CanMultiRaid())
    {
      // Missing tickets are reported first; in every other case the stamina offer opens.
      if (Singleton<Session>.Instance.Player.RaidKeys < amount)
      {
        Singleton<MessageBoxManager>.Instance.Enqueue(
          "DC_RAIDING_NO_TICKET".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }
        );
      }
      else
      {
        SingletonConfig<Globals>.Instance.OpenStaminaOffer(true);
      }

      return;
    }

    Singleton<DungeonFlow>.Instance.NumberOfRuns = amount;

    Singleton<FrontEnd>.Instance.dungeonsUI.Raid();
  }
}
