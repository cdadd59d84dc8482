/*
 * Displays one hireable archetype and wires its buttons. SetArchetype streams the portrait, fills
 * name, element and cost, and routes taps to an enclosing HireHeroUI when there is one; without
 * one, the confirm button hires directly through Hire, which spends gold, then calls HireArchetype
 * and notifies quests, onboarding and the tavern.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One hireable hero with its cost; its buttons go to the hire list, or hire at once on the
/// tavern's screen.
/// </summary>
public class HireArchetypeDialog : MonoBehaviour, IOnDemandDisplayStatus
{
	public Image portrait;
	public TextMeshProUGUI heroName;
	public Image elementIcon;
	public TextMeshProUGUI cost;
	public Button infoButton;
	public Button confirmButton;
	public GameObject confirmElements;

	public Archetype Archetype { get; private set; }

	private SpriteStreamer streamer;

	/// <summary>
	/// False until SetArchetype has set up a streamer that reports ready.
	/// </summary>
	public bool isReadyToDisplay
	{
		get { return streamer != null && streamer.isReadyToDisplay; }
	}

	public void SetArchetype(Archetype a)
	{
		Archetype = a;
		// Reuses a SpriteStreamer on the portrait or adds one.
		streamer = portrait.GetComponent<SpriteStreamer>();
		if (streamer == null)
		{
			streamer = portrait.gameObject.AddComponent<SpriteStreamer>();
		}
		streamer.Sprite = a.heroPreviewImage;
		heroName.text = a.archetypeName.Localise();
		// The icon comes from the archetype's first element.
		elementIcon.sprite = SingletonConfig<CardManager>.Instance.ElementSprites[(int)a.elements[0]].ElementIcon;
		// The cost grows with the number of archetypes the player already has, through
		// ComputeLevelValue.
		cost.text = SingletonConfig<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count).ToString();

		// Looked up once here; the listeners below keep this reference.
		HireHeroUI list = GetComponentInParent<HireHeroUI>();
		Button button = GetComponent<Button>();
		if (button)
		{
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => { if (list) list.ShowConfirmation(a); });
		}
		infoButton.onClick.RemoveAllListeners();
		infoButton.onClick.AddListener(() => { if (list) list.ShowInfo(a); });
		confirmButton.onClick.RemoveAllListeners();
		confirmButton.onClick.AddListener(() =>
		{
			if (list)
			{
				list.ConfirmHire(a);
			}
			else
			{
				Hire();
			}
		});
	}

	/// <summary>
	/// The tavern's own hire: gold first, then the hire; the tavern then shows the new hero.
	/// </summary>
	void Hire()
	{
		Archetype a = Archetype;
		// The price is computed again at hire time from the current count.
		int price = SingletonConfig<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count);
		Singleton<Session>.Instance.Player.SpendGold(price, () =>
		{
			Singleton<Session>.Instance.Player.HireArchetype(a, () =>
			{
				SingletonConfig<QuestManager>.Instance.OnRefreshCardCount();
				SingletonConfig<QuestManager>.Instance.OnHireArchetype(a);
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("HireHero");
				if (Singleton<TavernUI>.Instance)
				{
					Singleton<TavernUI>.Instance.SelectArchetype(a);
				}
			});
		});
	}
}
