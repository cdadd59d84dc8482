/*
 * Fills one dungeon tile on the campaign map and sends taps on it to battle. Initialise replaces
 * any earlier dungeon instance with a fresh copy of the prefab. It then reads DungeonManager and
 * the current DungeonFlow difficulty to colour, lock, star and label the tile. OnTapped later uses
 * the stored dungeon to set the dungeonsUI target and start a battle.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

public class CampaignDungeonInfoUI : MonoBehaviour
{
    public Image background;
    public TextMeshProUGUI dungeonName;
    public Transform firstRewardPosition;
    public GameObject onboardingTick;
    public GameObject starsGO;
    public Image[]  filledStars;
    public Image[]  heroesRequired;

    private DungeonBase dungeon;

    public void Initialise(DungeonSequence seq, DungeonBase dungeon_prefab, Card.ECardElement element, bool allow_preview, ref List<IOnDemandDisplayStatus> waiting_for_graphics)
    {
        // Initialising again destroys the earlier copy, so only one dungeon instance lives under
        // the tile.
        if(dungeon)
        {
            Destroy(dungeon.gameObject);
        }
        GameObject dungeonGO = Instantiate(dungeon_prefab.gameObject);
        dungeon = dungeonGO.GetComponent<DungeonBase>();
        dungeon.transform.SetParent(transform);

        // The sequence's own colour takes precedence over the element's dungeonInfoColor when
        // useOwnColour is set.
        if (seq.useOwnColour)
        {
            background.color = seq.colour;
        }
        else
        {
            background.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
        }
        
        Button dungeonButton = gameObject.GetComponent<Button>();
        if (dungeonButton)
        {
            dungeonButton.onClick.RemoveAllListeners();
            dungeonButton.onClick.AddListener(() => { this.OnTapped(); });
            // A closed dungeon is fully desaturated and its button disabled, while the tap
            // listener stays attached.
            if (!SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                UIDesaturate sat = gameObject.AddComponent<UIDesaturate>();
                sat.SetDesaturation(1.0f);
                dungeonButton.interactable = false;
            }
        }

        if (SingletonConfig<DungeonManager>.Instance.HasPlayerCompletedDungeon(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
        {
            starsGO.SetActive(true);
            int stars = SingletonConfig<DungeonManager>.Instance.GetDungeonStars(dungeon);

            // Stars form a bit field with one group per difficulty: bit i for normal, shifted by 3
            // for elite and by 6 for epic. For elite, star index 1 tests mask 1 << 4 = 16.
            for (int i = 0; i < filledStars.Length; ++i)
            {
                int mask = 1 << i;
                if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                {
                    mask <<= 3;
                }
                else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                {
                    mask <<= 6;
                }
                filledStars[i].gameObject.SetActive(((mask & stars) != 0));
            }
            firstRewardPosition.gameObject.SetActive(false);
        }
        else
        {
            starsGO.SetActive(false);
            firstRewardPosition.gameObject.SetActive(true);
            // Uncompleted dungeons preview only the first first-completion reward, with its
            // quantity hidden.
            List<RewardContainer> rewards = seq.GetFirstCompletionRewards(Singleton<DungeonFlow>.Instance.Difficulty);
            RewardContainer firstReward = rewards[0];
            if (firstReward != null)
            {
                GameObject rewardObject = firstReward.CreateRewardGO();
                rewardObject.transform.SetParent(firstRewardPosition.transform, false);
                rewardObject.transform.localPosition = Vector3.zero;
                RewardUI rewardUI = rewardObject.GetComponent<RewardUI>();
                if (rewardUI)
                {
                    rewardUI.SetQuantityActive(false);
                }
            }
        }

        // The label reads "#numeral: name", with the difficulty applied to the name.
        dungeonName.text = string.Format("#{0}: {1}", seq.GetNumeral(dungeon), dungeon.DungeonNameWithDifficulty(Singleton<DungeonFlow>.Instance.Difficulty));

        int team_size = dungeon.GetTeamSize(seq.multiplayerMode);
        // Icons are shown up to the team size; a team of 2 shows indices 0 and 1 and hides the
        // rest.
        for (int i = 0; i < heroesRequired.Length; ++i )
        {
            heroesRequired[i].gameObject.SetActive((i + 1) <= team_size);
        }

        // A completed dungeon in a sequence with stepClose is closed off. Any UIDesaturate added
        // above is reused so no second one is added, and the stars give way to the onboarding
        // tick.
        if (seq.stepClose != null && SingletonConfig<DungeonManager>.Instance.HasPlayerCompletedDungeon(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
        {
            UIDesaturate sat = gameObject.GetComponent<UIDesaturate>();
            if (sat == null)
            {
                sat = gameObject.AddComponent<UIDesaturate>();
            }
            sat.SetDesaturation(1.0f);
            if (dungeonButton)
            {
                dungeonButton.interactable = false;
            }
            starsGO.SetActive(false);
            onboardingTick.SetActive(true);
        }
    }

    public DungeonBase Dungeon { get { return dungeon; } }

    public void OnTapped()
    {
        // The target is set on every tap, but a battle starts only when the world map and its
        // touch camera exist, the camera is not zooming, and the dungeon is open at the current
        // difficulty.
        Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = Dungeon;
        if (Singleton<WorldMap>.Instance && 
            Singleton<WorldMap>.Instance.TouchCamera && !Singleton<WorldMap>.Instance.TouchCamera.Zooming && 
            SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
        {
            Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
        }
    }
}
