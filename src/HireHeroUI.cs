/*
 * Drives the hero-hiring screen: it fills a list with one panel per hireable archetype, keeps the
 * list hidden until every panel reports it is ready, and then fades it in. Its StateMachine holds
 * the screen state, and OnStateMachineStateChange reacts to each change. An ActivationController
 * shows or hides the main, confirm, info and back-button objects from that state. Going to confirm
 * clones the chosen list panel and tweens it to confirmPosition, and iTween calls
 * OnTransitionComplete to move the machine on. ConfirmHire spends gold, hires the stored
 * archetype, then notifies the quest, onboarding and hero-management singletons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Onboarding;

public class HireHeroUI : MonoBehaviour 
{
	/// <summary>
	/// The archetype chosen for info or confirmation, set by ShowInfo and ShowConfirmation; the
	/// ToConfirm step uses it to find the matching list panel.
	/// </summary>
	Archetype archetype { get; set; }
	public StateMachine SM { get { return sm; } }
	StateMachine sm;
	ActivationController activation;
	[SerializeField] GameObject itemPrefab;
	[SerializeField] CanvasGroup heroList;
	[SerializeField] Transform mainScreen;
	[SerializeField] Transform confirmPosition;
	[SerializeField] Transform heroInfoPanel;
	[SerializeField] GameObject HeroAvailableOnboarding;
	[SerializeField] GameObject HeroAvailable;
	[SerializeField] GameObject NoHeroAvailable;
	[SerializeField] TMPro.TextMeshProUGUI NeedMoreFame;
	[SerializeField] HeroHireInfoUI Info;
	/// <summary>
	/// List panels still preparing; while any remain, Update holds the list alpha at zero.
	/// </summary>
	List<IOnDemandDisplayStatus> loadingItems; 

	// Use this for initialization
	void Start () 
	{
		// Open may already have run Init before Start, so Init is skipped then.
		if (sm == null)
		{
			Init();
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		activation.Update();

		// Walks backwards so RemoveAt does not skip the next entry; the Object cast catches
		// destroyed Unity objects, which compare equal to null.
		for (int i = loadingItems.Count - 1; i >= 0; i--)
		{
			if (loadingItems[i] == null || (loadingItems[i] is UnityEngine.Object && (UnityEngine.Object)loadingItems[i] == null) || loadingItems[i].isReadyToDisplay)
			{
				loadingItems.RemoveAt(i);
			}
		}
		if (loadingItems.Count == 0)
		{
			// At 3 per second the fade from 0 takes about a third of a second; CanvasGroup keeps
			// alpha within 0 to 1.
			heroList.alpha += Time.deltaTime * 3;
		}
		else
		{
			heroList.alpha = 0;
		}
	}

	void Init ()
	{
		sm = GetComponent<StateMachine>();
		// sm.Init runs before activation exists, which is why OnStateMachineStateChange checks
		// activation for null.
		sm.Init();
		activation = new ActivationController();
		loadingItems = new List<IOnDemandDisplayStatus>();
		activation.Add(mainScreen.gameObject, () => sm.CurrentState == "Active");
		activation.Add(confirmPosition.gameObject, () => sm.CurrentState == "Confirm" || sm.CurrentState == "ToConfirm" || sm.CurrentState == "FromConfirm");
		activation.Add(heroInfoPanel.gameObject, () => sm.CurrentState == "Info" || sm.CurrentState == "ConfirmInfo");
		// Hides the back button while Active if onboarding has a step overriding the hireable
		// heroes; it is shown in every other case.
		activation.Add(Singleton<HeroManagementUI>.Instance.backButton.gameObject, () => {
			if(sm.CurrentState == "Active" && SingletonConfig<OnboardingManager>.Instance.GetStep(typeof(IOverrideHireableHeroes))!=null)
				return false;
			return true;
		});

	}

	public float ConfirmTransitionTime;
	HireArchetypeDialog transitionSourcePanel;

	public void OnTransitionComplete()
	{
		// iTween calls this at the end of both tweens; only on the way back from confirm is the
		// clone destroyed.
		if (SM.CurrentState == "FromConfirm")
		{
			// Destroy transitioningHeroPanel
			Destroy(transitioningHeroPanel.gameObject);
			transitionSourcePanel = null;
		}

		SM.SendEvent("TransitionComplete");
	}

	HireArchetypeDialog transitioningHeroPanel;

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (activation != null)
		{
			activation.Update();
		}

		// Leaving Confirm tweens the clone back to the source panel's world position at scale 1,
		// hiding its confirm controls first.
		if (change.From == "Confirm")
		{
			// This is a smooth transition back to the position on the main list that we came from.
			if (transitioningHeroPanel && transitionSourcePanel)
			{
				transitioningHeroPanel.confirmElements.gameObject.SetActive(false);
				iTween.MoveTo(transitioningHeroPanel.gameObject, iTween.Hash("position", transitionSourcePanel.transform.position, "islocal", false, "easetype", iTween.EaseType.linear, "time", ConfirmTransitionTime, "oncomplete", "OnTransitionComplete", "oncompletetarget", gameObject));
				iTween.ScaleTo(transitioningHeroPanel.gameObject, Vector3.one, ConfirmTransitionTime);
			}
		}

		if (change.To == "Active")
		{
			if (change.From == "Inactive")
			{
				// Coming from Inactive, the list starts hidden so Update can fade it in.
				heroList.alpha = 0;
			}
		}
		else if (change.To == "Inactive")
		{
			// An empty From is the machine's first entry, which must not send Back to
			// HeroManagementUI.
			if (change.From != string.Empty)
			{
				Singleton<HeroManagementUI>.Instance.SM.SendEvent("Back");
			}
		}
		else if (change.To == "ToConfirm")
		{
			// Move transitioningHeroPanel from location on list to confirmPosition
			transitionSourcePanel = null;
			// Look through heroList for transition source panel
			for (int i = 0; i < heroList.transform.childCount; ++i)
			{
				// Finds the list panel showing the chosen archetype, to use as the start of the
				// animation.
				var lade = heroList.transform.GetChild(i).GetComponent<HireArchetypeDialog>();
				if (lade.Archetype == archetype)
				{
					transitionSourcePanel = lade;
					break;
				}
			}
			if (transitionSourcePanel)
			{
				// The clone is parented to confirmPosition but placed at the source's world
				// position, so it starts over the original and then moves to confirmPosition's
				// local origin at scale 1.1.
				var newObj = Instantiate(transitionSourcePanel.gameObject);
				newObj.transform.SetParent(confirmPosition, false);
				newObj.transform.position = transitionSourcePanel.transform.position;
				transitioningHeroPanel = newObj.GetComponent<HireArchetypeDialog>();
				transitioningHeroPanel.SetArchetype(transitionSourcePanel.Archetype);
				Button button = transitioningHeroPanel.GetComponent<Button>();
				if (button)
				{
					button.interactable = false;
				}
				// The clone's buttons are rewired to the hire screen for the source panel's
				// archetype.
				transitioningHeroPanel.infoButton.onClick.RemoveAllListeners();
				transitioningHeroPanel.infoButton.onClick.AddListener(() => 
				{ 
					Singleton<HeroManagementUI>.Instance.hireScreen.ShowInfo(transitionSourcePanel.Archetype); 
				});
				transitioningHeroPanel.confirmButton.onClick.RemoveAllListeners();
				transitioningHeroPanel.confirmButton.onClick.AddListener(() => 
				{ 
					Singleton<HeroManagementUI>.Instance.hireScreen.ConfirmHire(transitionSourcePanel.Archetype); 
				});
				iTween.MoveTo(transitioningHeroPanel.gameObject, iTween.Hash("position", Vector3.zero, "islocal", true, "easetype", iTween.EaseType.easeOutQuad, "time", ConfirmTransitionTime, "oncomplete", "OnTransitionComplete", "oncompletetarget", gameObject));
				iTween.ScaleTo(transitioningHeroPanel.gameObject, Vector3.one * 1.1f, ConfirmTransitionTime);
			}
		}
		else if (change.To == "Confirm")
		{
			// Confirm follows the ToConfirm tween, so the clone set up there now shows its confirm
			// controls.
			transitioningHeroPanel.confirmElements.gameObject.SetActive(true);
		}
		else if (change.To == "Info" || change.To  == "ConfirmInfo")
		{
			Info.SetArchetype(archetype);
		}
	}

	public void Open(List<Archetype> archetypes)
	{
		gameObject.SetActive(true);
		if (sm == null)
		{
			Init();
		}

		foreach (Transform child in heroList.transform)
		{
			// Destroy is deferred, so old children are still present while the new ones are added.
			Destroy(child.gameObject);
		}
		for (int i = 0; i < archetypes.Count; ++i)
		{
			var obj = Instantiate(itemPrefab);
			obj.transform.SetParent(heroList.transform, false);
			var newItem = obj.GetComponent<HireArchetypeDialog>();
			newItem.SetArchetype(archetypes[i]);

			heroList.alpha = 0;
			loadingItems.Add(newItem);
		}

		// The fame requirement is indexed by how many archetypes the player owns. With
		// requirements [0, 3, 5], 2 owned and FameLevel 4, the required 5 exceeds 4, so the
		// message shows 6. If the player owns as many archetypes as there are entries, no fame
		// gate applies.
		if (SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count 
			&& SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
		{
			NeedMoreFame.text = string.Format("TAVERN_INCREASE_FAME".Localise(), 1 + SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count]);
			NeedMoreFame.gameObject.SetActive(true);
			HeroAvailable.gameObject.SetActive(false);
			HeroAvailableOnboarding.gameObject.SetActive(false);
			NoHeroAvailable.gameObject.SetActive(false);
		}
		else
		{
			NeedMoreFame.gameObject.SetActive(false);
			// Until the FirstHire onboarding is done, only the onboarding prompt is shown, whether
			// or not any archetypes are listed.
			if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("FirstHire"))
			{
				HeroAvailable.gameObject.SetActive(archetypes.Count > 0);
				NoHeroAvailable.gameObject.SetActive(archetypes.Count == 0);
				HeroAvailableOnboarding.gameObject.SetActive(false);
			}
			else
			{
				HeroAvailable.gameObject.SetActive(false);
				NoHeroAvailable.gameObject.SetActive(false);
				HeroAvailableOnboarding.gameObject.SetActive(true);
			}
		}

		SM.SendEvent("Activate");
    }
    
    
    /// <summary>
    /// Back is ignored while the clone is moving toward the confirm position.
    /// </summary>
    bool IsTransitioning()
    {
		return SM.CurrentState == "ToConfirm";

    }
    
	public void Back()
	{
		// The info panel handles Back first; the state machine gets Back only when Info.Back
		// returns false.
		if (!Info.Back())
		{
			if (!IsTransitioning())
			{
				SM.SendEvent("Back");
			}
		}
	}

	public void ShowInfo(Archetype a)
	{
		archetype = a;
		SM.SendEvent("Info");
	}

	public void ShowConfirmation(Archetype a)
	{
		archetype = a;
		SM.SendEvent("Confirm");
	}

	public void ConfirmHire(Archetype a)
	{
		// Cost comes from the hire-cost curve at the number of archetypes owned. The hire and
		// everything after it run only inside the SpendGold and HireArchetype callbacks. The hired
		// archetype is the stored field, while the selection uses the parameter.
		Singleton<Session>.Instance.Player.SpendGold(SingletonConfig<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count), () => 
			{ 
				Singleton<Session>.Instance.Player.HireArchetype(archetype, () => 
					{
						SingletonConfig<QuestManager>.Instance.OnRefreshCardCount();
						SingletonConfig<QuestManager>.Instance.OnHireArchetype(archetype);
						SingletonConfig<OnboardingManager>.Instance.SendEvent("HireHero");
						archetype = null;
						// A pure Hire mode becomes HireAndTrain once a hero has been hired.
						if (Singleton<HeroManagementUI>.Instance.Mode == HeroManagementUI.EMode.Hire)
						{
							Singleton<HeroManagementUI>.Instance.Mode = HeroManagementUI.EMode.HireAndTrain;
						}
						Singleton<HeroManagementUI>.Instance.SelectArchetype(a);
						Singleton<HeroManagementUI>.Instance.DoHeroCelebrate();
						SM.SendEvent("Hire");
					}); 
			});
	}

	public void CancelHire()
	{
		SM.SendEvent("Cancel");
		archetype = null;
	}
}
