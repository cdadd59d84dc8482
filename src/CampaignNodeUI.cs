/*
 * Fills one campaign map node from a dungeon prefab: Initialise destroys any dungeon it made
 * before, makes a fresh instance as a child, and then sets colours, difficulty flourish, stars,
 * button state, texts and icons from that instance. Start registers the completed and current
 * marker objects with an ActivationController, and Initialise ends by updating it, so the markers
 * follow the dungeon just set. Reward icons that load on demand are added to the caller's
 * waiting_for_graphics list, so the caller can wait for them. A tap hands the node's dungeon to
 * the front-end dungeons UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class CampaignNodeUI : MonoBehaviour
{
	[FormerlySerializedAs("inactive")]
	public GameObject completed;
	public GameObject locked;	
	[FormerlySerializedAs("activeObject")]
	public GameObject current;
	public GameObject selection;
	public Image Background;
	public Image[] ElementIcons;
	public TMPro.TextMeshProUGUI DungeonNumber;
	public TMPro.TextMeshProUGUI DungeonName;
	public TMPro.TextMeshProUGUI NumHeroes;
	public TMPro.TextMeshProUGUI NumBattles;
	public Image[] WeaknessIcons;
	public Image[] LootIcons;
	public Image[] FilledStars;
	public RewardCollection rewardCollection;

	public GameObject FlourishContainer;
	public GameObject EliteFlourish;
	public GameObject EpicFlourish;

	/// <summary>
	/// Holds the conditions for the completed and current objects; they are added in Start and
	/// updated at the end of Initialise.
	/// </summary>
	ActivationController activation = new ActivationController();
	
	private DungeonBase dungeon = null;
	public DungeonBase Dungeon
	{
		get { return dungeon; }
	}
	
	/// <summary>
	/// Can be called again on the same node; each call replaces the dungeon instance and resets
	/// every widget, listener and desaturation.
	/// </summary>
	public void Initialise(DungeonSequence seq, DungeonBase dungeon_prefab, Card.ECardElement element, bool allow_preview, ref List<IOnDemandDisplayStatus> waiting_for_graphics)
	{
		
		// clean up existing dungeon
		if (dungeon)
		{
			// Unity destroys objects at the end of the frame, but the field is reassigned just
			// below, so the old instance is never used again.
			GameObject.Destroy(dungeon.gameObject);
		}
		
		// instantiate actual dungeon prefab
		GameObject dungeon_instance = GameObject.Instantiate(dungeon_prefab.gameObject);
		dungeon = dungeon_instance.GetComponent<DungeonBase>();
		
		// set parentage
		dungeon.transform.SetParent(this.transform);

		// UI adjustments
		List<Card.ECardElement> enemyElements = dungeon.EnemyElements;
		// Colour rule: the sequence's own colour comes first; then, in an amethyst sequence whose
		// dungeon has exactly one enemy element, that element's colour; otherwise the element
		// passed in. The flourish colour below uses the same rule.
		if (seq.useOwnColour)
		{
			Background.color = seq.colour;
		}
		else if (seq.amethystSequence && enemyElements.Count == 1)
		{
			Background.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)enemyElements[0]].dungeonInfoColor;
		}
		else
		{
			Background.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
		}

        // Epic and Elite
        if (Singleton<DungeonFlow>.Instance && FlourishContainer)
        {
            // Normal difficulty has no flourish; elite and epic each show their own flourish,
            // tinted with the node colour, and hide the other.
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.NORMAL)
            {
                FlourishContainer.SetActive(false);
            }
            else
            {
                FlourishContainer.SetActive(true);
                Color eliteColor;
                if (seq.useOwnColour)
                {
                    eliteColor = seq.colour;
                }
                else if (seq.amethystSequence && dungeon.EnemyElements.Count == 1)
                {
                    eliteColor = SingletonConfig<CardManager>.Instance.ElementSprites[(int)enemyElements[0]].dungeonInfoColor;
                }
                else
                {
                    eliteColor = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
                }
                switch (Singleton<DungeonFlow>.Instance.Difficulty)
                {
                    case DungeonBase.EDungeonDifficulty.ELITE:
                        EliteFlourish.SetActive(true);
                        EliteFlourish.GetComponent<Image>().color = eliteColor;
                        EpicFlourish.SetActive(false);
                        break;
                    case DungeonBase.EDungeonDifficulty.EPIC:
                        EliteFlourish.SetActive(false);
                        EpicFlourish.SetActive(true);
                        EpicFlourish.GetComponent<Image>().color = eliteColor;
                        break;
                }
            }
        }

        // Set number of filled stars
        int numStars = SingletonConfig<DungeonManager>.Instance.GetDungeonStars(dungeon);
		// The star value is a bit field with three bits per difficulty: bits 0 to 2 for normal, 3
		// to 5 for elite, 6 to 8 for epic. For example, on elite with a value of 24 (bits 3 and
		// 4), star 0 tests 8 and star 1 tests 16, so both show, while star 2 tests 32 and stays
		// hidden.
		for (int i = 0; i < FilledStars.Length; ++i)
		{
			int bit = 1 << i;
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
            {
                bit <<= 3;
            }
            else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
            {
                bit <<= 6;
            }

            FilledStars[i].gameObject.SetActive((bit & numStars) != 0);
		}

		var button = gameObject.GetComponent<Button>();
		if(button)
		{
			// Removing old listeners first keeps repeated Initialise calls from stacking up
			// several OnTapped handlers.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => { OnTapped(); });

			UIDesaturate desaturate = gameObject.GetComponent<UIDesaturate>();
			// A dungeon that is not open at the current difficulty is greyed out and cannot be
			// pressed; an open one clears any desaturation left from an earlier call.
			if (!SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
			{
				// A single UIDesaturate is reused across Initialise calls.
				if (desaturate == null)
				{
					desaturate = gameObject.AddComponent<UIDesaturate>();
				}
				desaturate.SetDesaturation(1f);
				button.interactable = false;
			}
			else
			{
				if (desaturate)
				{
					desaturate.SetDesaturation(0f);
				}
				button.interactable = true;
			}
		}


		if(seq.amethystSequence)
		{
			DungeonNumber.text = string.Format("DC_TRIAL_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
		}
		else
		{
			DungeonNumber.text = string.Format("DC_DUNGEON_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
		}

		DungeonName.text = dungeon.DungeonNameWithDifficulty(Singleton<DungeonFlow>.Instance.Difficulty);
		NumBattles.text = dungeon.GetRoomCount().ToString();

		NumHeroes.text = dungeon.GetTeamSize(seq.multiplayerMode).ToString();
		for (int i = 0; i < ElementIcons.Length; i++)
		{
			// Neutral elements and slots past the enemy list are cleared and hidden, so a dungeon
			// with two non-neutral elements shows only the first two icons.
			if (i < enemyElements.Count && enemyElements[i] != Card.ECardElement.Neutral)
			{
				ElementIcons[i].sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(enemyElements[i]);
				ElementIcons[i].gameObject.SetActive(true);
			}
			else
			{
				ElementIcons[i].sprite = null;
				ElementIcons[i].gameObject.SetActive(false);
			}
		}
		LootIcons[0].transform.parent.gameObject.SetActive(true);

		KeyValuePair<List<Sprite>, List<OnDemandSprite>> RewardIcons = dungeon.RewardIcons;
		// Loot slots take the ready sprites first, then the streamed ones, and fade out the rest.
		// For example, with 2 ready sprites, 1 streamed and 4 slots, slots 0 and 1 get the ready
		// sprites, slot 2 streams entry 0 of the on-demand list, and slot 3 is set to alpha 0.
		for(int i = 0; i < LootIcons.Length; ++i)
		{
			if(i < RewardIcons.Key.Count)
			{
				LootIcons[i].sprite = RewardIcons.Key[i];
				Color c = LootIcons[i].color;
				c.a = 1.0f;
				LootIcons[i].color = c;
			}
			else if(i - RewardIcons.Key.Count < RewardIcons.Value.Count)
			{
				SpriteStreamer ss = LootIcons[i].GetComponent<SpriteStreamer>();
				if (ss == null)
				{
					// The streamer is added once and reused when the node is initialised again.
					ss = LootIcons[i].gameObject.AddComponent<SpriteStreamer>();
				}

				// add to our list of what to wait for
				waiting_for_graphics.Add(ss);

				// instigate the load
				ss.Sprite = RewardIcons.Value[i - RewardIcons.Key.Count];

				Color c = LootIcons[i].color;
				c.a = 1.0f;
				LootIcons[i].color = c;
			}
			else
			{
				LootIcons[i].sprite = null;
				Color c = LootIcons[i].color;
				c.a = 0.0f;
				LootIcons[i].color = c;
			}
		}
		for(int i = 0; i < WeaknessIcons.Length; ++i)
		{
			if (i < dungeon.EnemyWeaknesses.Count)
			{
				WeaknessIcons[i].sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(dungeon.EnemyWeaknesses[i]);
			}
			else
			{
				WeaknessIcons[i].sprite = null;
			}
		}
		
		// Runs last so the completed and current conditions see the new dungeon.
		activation.Update();
	}
	
	void Start ()
	{
		// Both objects need the dungeon open at the current difficulty; completed also needs the
		// player's one-star check to pass, while current needs it to fail, so at most one of the
		// two matches.
		activation.Add(completed, () => SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && Singleton<Session>.Instance.Player.HasOneStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty), false);
		activation.Add(current,  () => SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && !Singleton<Session>.Instance.Player.HasOneStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty), false);
    }

	void Update ()
	{
		
	}
	
	public void OnTapped()
	{
		// The dungeon is handed over first so both branches below act on this node.
		Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = this.Dungeon;
		
		// while the order window is open, taps only show dungeon info
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			Singleton<FrontEnd>.Instance.dungeonsUI.OnTapInfo();
		}
		else if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera && !Singleton<WorldMap>.Instance.TouchCamera.Zooming)
		{
			if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
			{
				Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
			}
		}
	}
}
