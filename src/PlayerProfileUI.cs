/*
 * Runs the player profile panel. An ActivationController is ticked every frame. It shows the root
 * ui only while this object's StateMachine is in "Active", and shows the VIP time labels only
 * while the shop's VIP component has seconds left. Each time the state machine enters "Active",
 * OnStateMachineStateChange refills the panel from the session's Player: fame, level caps, name,
 * IDs, the VIP-dependent sprites and the arena title. The remaining public methods are button
 * handlers. One renames the player through the on-screen keyboard. The others are debug actions
 * that unlock archetypes and dungeons, grant items or queue an admin command.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class PlayerProfileUI : Singleton<PlayerProfileUI>
{
    public GameObject ui;
    public Button activationButton;
    public TMPro.TextMeshProUGUI fame = null;
    public TMPro.TextMeshProUGUI fameLevel = null;
    public TMPro.TextMeshProUGUI maxHeroLevel = null;
    public Text nickname = null;
    public Image fameProgress = null;
    public Button giveMeStuff;
    public GameObject DebugButtons;
    public GameObject UIDs;
    public TMPro.TextMeshProUGUI playerId = null;
    public TMPro.TextMeshProUGUI deviceId = null;

    [FormerlySerializedAs("premiumTimeTitle")]
    public TMPro.TextMeshProUGUI vipTimeTitle = null;

    [FormerlySerializedAs("premiumTimeValue")]
    public TMPro.TextMeshProUGUI vipTimeValue = null;

    public Image banner;
    public Image changeNameButton;

    [FormerlySerializedAs("bannerPremiumTimeEnabled")]
    public Sprite bannerVIPTimeEnabled;

    [FormerlySerializedAs("bannerPremiumTimeDisabled")]
    public Sprite bannerVIPTimeDisabled;

    [FormerlySerializedAs("buttonPremiumTimeEnabled")]
    public Sprite buttonVIPTimeEnabled;

    [FormerlySerializedAs("buttonPremiumTimeDisabled")]
    public Sprite buttonVIPTimeDisabled;

    public GameObject playerTitlePanel = null;
    public Image titleIcon = null;
    public TMPro.TextMeshProUGUI playerTitle = null;

    ActivationController activation = new ActivationController();

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    void Update()
    {
        activation.Update();
    }

    void Start()
    {
        // The conditions are passed as lambdas rather than values, so each check reads the current
        // state and VIP seconds whenever the controller evaluates it.
        activation.Add(ui, () => GetComponent<StateMachine>().CurrentState == "Active", false);

        activation.Add(vipTimeTitle.gameObject, () => Shop.Instance.GetComponent<VIP>().SecondsLeft > 0, false);
        activation.Add(vipTimeValue.gameObject, () => Shop.Instance.GetComponent<VIP>().SecondsLeft > 0, false);

        // The debug buttons and the ID panel start hidden, and nothing in this class shows them
        // again.
        DebugButtons.SetActive(false);

        UIDs.SetActive(false);

        // The title is localised only once, here, with a colon appended. The value text beside it
        // is rewritten on every activation.
        vipTimeTitle.text = "PREMIUM_TIME_TITLE".Localise() + ":";
    }

    public void UnlockAllArchetypes()
    {
        StartCoroutine(UnlockAllArchetypesCoRoutine());
    }

    /// <summary>
    /// Adds each archetype the player does not own yet, one per step, with ownership matched by Id.
    /// It waits 0.05 s between additions when offline and 2 s otherwise. Owned archetypes are
    /// skipped with no wait. For example, with 10 archetypes of which 3 are owned on a non-offline
    /// server, it makes 7 additions over about 14 s.
    /// </summary>
    IEnumerator UnlockAllArchetypesCoRoutine()
    {
        foreach (Archetype archetype in ArchetypeManager.Instance.archetypes)
        {
            if (Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == archetype.Id) == null)
            {
                Singleton<Session>.Instance.Player.AddArchetype(archetype);

                if (Singleton<Session>.Instance.GetServerType() == Player.ServerState.Offline)
                {
                    yield return new WaitForSeconds(0.05f);
                }
                else
                {
                    yield return new WaitForSeconds(2f);
                }
            }
        }
    }

    /// <summary>
    /// Sequences whose lock object is named "FakeDungeon" are skipped entirely. Every dungeon in
    /// the other sequences is completed and given stars.
    /// </summary>
    public void UnlockAllDungeons()
    {
        foreach (DungeonSequence dungeonSeq in DungeonManager.Instance.DungeonSequences)
        {
            if (dungeonSeq.dungeonLock && dungeonSeq.dungeonLock.name == "FakeDungeon")
            {
                continue;
            }

            foreach (DungeonBase dungeonBase in dungeonSeq.dungeons)
            {
                Singleton<Session>.Instance.Player.OnDungeonComplete(dungeonSeq, dungeonBase, true);
                // AddDungeonStars is called twice per dungeon, once with 8 and once with 64.
                Singleton<Session>.Instance.Player.AddDungeonStars(dungeonBase, 8);
                Singleton<Session>.Instance.Player.AddDungeonStars(dungeonBase, 64);
                // This is called once per dungeon with the same sequence Id, so the sequence is
                // marked introduced as many times as it has dungeons.
                Singleton<Session>.Instance.Player.OnLocationIntroduced(dungeonSeq.Id);
            }
        }
    }

    public void GiveMeStuff()
    {
        Singleton<Session>.Instance.Player.GimmeStuff();
    }

    public void PopulatePit()
    {
        // The admin command is queued only when the server type is Offline; in any other state the
        // call does nothing.
        if (Singleton<Session>.Instance.GetServerType() == Player.ServerState.Offline)
        {
            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "admin_populate_pit";

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            // The validator accepts any response.
            packet.validate = response =>
            {
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Active")
        {
            if (change.From == "Inactive")
            {
                Analytics.OnNavAction("profile", "main_area", "enter");
            }

            // This is float division of current fame by the fame needed for the next level. For
            // example, 30 / 120 gives a bar filled to 0.25.
            fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;

            // Both sides add 1, so this is the same test as FameLevel >= fameLevelCap. The +1 only
            // turns the 0-based levels into 1-based display.
            if (Singleton<Session>.Instance.Player.FameLevel + 1 >= Singleton<Session>.Instance.Player.fameLevelCap + 1)
            {
                fameLevel.text = "CM_MAXED".Localise();
                fame.text = string.Empty;
            }
            else
            {
                // For example, FameLevel 4 with cap 9 shows "5/10".
                fameLevel.text = (Singleton<Session>.Instance.Player.FameLevel + 1) + "/" + (Singleton<Session>.Instance.Player.fameLevelCap + 1);
                fame.text = Singleton<Session>.Instance.Player.Fame + "/" + Singleton<Session>.Instance.Player.FameToNextLevel;
            }

            // The 0-based archetype cap is shown 1-based, so a cap of 19 reads "20".
            maxHeroLevel.text = (Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1).ToString();

            nickname.text = Singleton<Session>.Instance.Player.PlayerName;

            playerId.text = "Player ID: " + Singleton<Session>.Instance.PlayerId;
            deviceId.text = "Device ID: " + Singleton<Session>.Instance.DeviceId;

            // This uses the same VIP test as the activation conditions, so the sprites and the
            // text stay consistent with the label visibility.
            if (Shop.Instance.GetComponent<VIP>().SecondsLeft > 0)
            {
                banner.sprite = bannerVIPTimeEnabled;
                changeNameButton.sprite = buttonVIPTimeEnabled;
                vipTimeValue.text = "CAMPAIGN_PREMIUM_TIME_ACTIVE".Localise();
            }
            else
            {
                banner.sprite = bannerVIPTimeDisabled;
                changeNameButton.sprite = buttonVIPTimeDisabled;
                vipTimeValue.text = "VIP_TIME_INACTIVE".Localise();
            }

            // The title panel is shown only when the arena reports a title; otherwise it is
            // hidden.
            if (Arena.Instance.PlayerTitle != null)
            {
                playerTitlePanel.gameObject.SetActive(true);

                playerTitle.text = Arena.Instance.PlayerTitle.GetTitle();
                titleIcon.sprite = Arena.Instance.PlayerTitle.badgeLarge;
            }
            else
            {
                playerTitlePanel.gameObject.SetActive(false);
            }
        }
    }

    public void ChangeName()
    {
        // The callback runs with the text entered on the keyboard.
        TouchScreenKeyboardWrapper.Instance.Activate((player_name) =>
        {
            // Names that are empty or only whitespace are ignored. An accepted name is sent and
            // stored untrimmed, so leading and trailing spaces are kept.
            if (player_name.Trim() != string.Empty)
            {
                CommandManager.Command command = new CommandManager.Command();
                command.cmd = "name_update";
                command.args.Add("name", player_name);

                CommandManager.Packet packet = new CommandManager.Packet();
                packet.commands.Add(command);

                // The local name is set before the packet is queued, and the packet has no
                // validator. The label therefore shows the new name without waiting for the
                // server.
                Singleton<Session>.Instance.Player.PlayerName = player_name;

                Singleton<CommandManager>.Instance.AddPacket(packet);

                QuestManager.Instance.OnSetPlayerName();

                nickname.text = Singleton<Session>.Instance.Player.PlayerName;
            }
        }, "ENTER_YOUR_NAME".Localise());
    }
}
