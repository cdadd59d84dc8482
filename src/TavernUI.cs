/*
 * Drives the tavern from a StateMachine with the states Inactive, HireScreen, UpgradeScreen and
 * TalentTree. Start registers visibility conditions with an ActivationController, which is updated
 * each frame and on each state change. The Open methods pick an archetype, possibly one forced by
 * an onboarding step. SelectArchetype then sends UpgradeScreen or HireScreen, depending on whether
 * the player owns that hero. OnStateMachineStateChange rebuilds the hero list when entering from
 * Inactive, and on each entry replaces the content panel with a hire or train dialog for the
 * selected Archetype.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TavernUI : Singleton<TavernUI>
{
    public GameObject abilityElementPrefab;
    public GameObject ui;
    public GameObject archetypesPanel;
    public Transform archetypesList;
    public UnityEngine.UI.LayoutGroup content;
    public GameObject archetypeItemPrefab;
    public GameObject trainHeroPrefab;
    public GameObject hireHeroPrefab;
    public GameObject heroBoard;
    public GameObject abilitiesContainerPrefab;
    public GameObject abilitiesEquippedPrefab;
    public TalentTreeUI talentTree;
    public GameObject talentTreeContainer;
    public TMPro.TextMeshProUGUI title;
    public TMPro.TextMeshProUGUI statusText;
    public UnityEngine.UI.Button backButton;
    public UnityEngine.UI.Button dimmerButton;

    public bool ShowParty
    {
        get;
        set;
    }

    Archetype Archetype
    {
        get;
        set;
    }

    /// <summary>
    /// Each Add pairs an object with a condition on the current state. Update is called every frame
    /// and at the start of each state change.
    /// </summary>
    ActivationController activation = new ActivationController();

    public StateMachine SM
    {
        get;
        set;
    }

    override protected void Awake()
    {
        base.Awake();

        // SM must be set before Start registers lambdas that read it. It is the same StateMachine
        // that Back reaches through GetComponent.
        SM = this.GetComponent<StateMachine>();
    }

    override protected bool Persistent
    {
        get
        {
            return false;
        }
    }

    private void Start()
    {
        // The hire and upgrade screens share the content panel.
        activation.Add(content.gameObject, () =>
        {
            return SM.CurrentState == "HireScreen" || SM.CurrentState == "UpgradeScreen";
        });

        activation.Add(talentTreeContainer, () =>
        {
            return SM.CurrentState == "TalentTree";
        });

        activation.Add(talentTree.gameObject, () =>
        {
            return SM.CurrentState == "TalentTree";
        });

        // The whole UI shows in any non-Inactive state, except while the card opening UI is
        // active.
        activation.Add(ui, () =>
        {
            return SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive();
        }, true);


        // The back button is hidden while the first-hire onboarding step exists, matching the
        // guard in Back.
        activation.Add(backButton.gameObject, () =>
        {
            return SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BHH_FirstHire>() == null;
        });

        activation.Add(archetypesPanel.gameObject, () =>
        {
            return SM.CurrentState != "TalentTree";
        });
    }

    public bool IsActive()
    {
        return SM.CurrentState != "Inactive";
    }

    public void Back()
    {
        // In the talent tree, Back goes to the tree's own state machine unless that machine is in
        // its Active state. Otherwise the tavern's machine gets Back, unless the first-hire step
        // is running.
        if (SM.CurrentState == "TalentTree" && talentTree.SM.CurrentState != "Active")
        {
            talentTree.SM.SendEvent("Back");
        }
        else if (SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BHH_FirstHire>() == null)
        {
            GetComponent<StateMachine>().SendEvent("Back");
        }
    }

    private bool goldConversionWasOpen = false;

    void Update()
    {
        activation.Update();

        // This detects when the window closes, so Refresh runs once on the frame gold conversion
        // closes and not every frame.
        bool goldConversionOpen = SingletonConfig<GoldConversion>.Instance.IsOpen();

        if (goldConversionWasOpen && !goldConversionOpen)
        {
            Refresh();
        }

        goldConversionWasOpen = goldConversionOpen;
    }

	/// <summary>
	/// Only tiles already in the list are refreshed; none are added or removed.
	/// </summary>
	public void RefreshHeroes()
	{
        HeroCollectionItem heroCollectionItem;

        // Update the hero items
        foreach (Transform child in archetypesList.transform)
        {
            heroCollectionItem = child.GetComponentInChildren<HeroCollectionItem>();
            if (heroCollectionItem)
            {
                heroCollectionItem.Refresh();
            }
        }

    }
    public void Refresh()
    {
        RefreshHeroes();


        // Update the UI panel
        TrainArchetypeDialog trainArchetypeDialog;
        HeroAbilitiesContainer heroAbilitiesContainer;
        AbilitiesEquippedUI heroAbilitiesEquipped;

        // Each child may hold any of the three components, and every one found is refreshed.
        foreach (Transform child in content.transform)
        {
            trainArchetypeDialog = child.GetComponentInChildren<TrainArchetypeDialog>();
            if (trainArchetypeDialog)
            {
                trainArchetypeDialog.Refresh();
            }

            heroAbilitiesContainer = child.GetComponentInChildren<HeroAbilitiesContainer>();
            if( heroAbilitiesContainer )
            {
                heroAbilitiesContainer.Refresh();
            }

            heroAbilitiesEquipped = child.GetComponentInChildren<AbilitiesEquippedUI>();
            if (heroAbilitiesEquipped)
            {
                heroAbilitiesEquipped.Refresh();
            }
        }
    }

    public void SelectArchetype(Archetype a)
    {
        // The lookup is by Id in the roster, so an owned hero opens the upgrade screen with the
        // player's own instance rather than the template passed in.
        var existingArchetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
        if (existingArchetype)
        {
            this.Archetype = existingArchetype;
            SM.SendEvent("UpgradeScreen");
        }
        else
        {
            this.Archetype = a;
            SM.SendEvent("HireScreen");
        }
    }

    /// <summary>
    /// This delegates with no preference, which falls back to the player's first owned hero.
    /// </summary>
    public void OpenUpgradeScreen()
    {
        OpenUpgradeScreen(null);
    }

    public void OpenUpgradeScreen(Archetype a)
    {
        ShowParty = true;

        // An onboarding step can restrict the heroes shown, and false asks about the upgrade
        // screen. The forced hero is selected only if ArchetypeManager knows its Id.
        Onboarding.IOverrideTavernHeroes overrideStep = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
        if (overrideStep != null && overrideStep.RestrictTavernHeroes(false))
        {
            Archetype step_a = overrideStep.GetAllowedArchetype(false);
            if (step_a)
            {
                Archetype forcedArchetype = SingletonConfig<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == step_a.Id);
                if (forcedArchetype)
                {
                    SelectArchetype(step_a);
                    return;
                }
            }
        }

        // With no argument, this needs the player to own at least one archetype.
        SelectArchetype(a == null ? Singleton<Session>.Instance.Player.Archetypes[0] : a);
    }

    public void OpenHireScreen(Archetype a = null)
    {
        ShowParty = false;

        Onboarding.IOverrideTavernHeroes overrideStep = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
        // Under restriction on the hire screen, if no allowed hero is found, Archetype is cleared
        // and HireScreen is still entered. The state handler then shows the empty-tavern message.
        if (overrideStep != null && overrideStep.RestrictTavernHeroes(true))
        {
            Archetype step_a = overrideStep.GetAllowedArchetype(true);
            if (step_a)
            {
                Archetype forcedArchetype = SingletonConfig<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == step_a.Id);
                if (forcedArchetype)
                {
                    SelectArchetype(step_a);
                    return;
                }
            }

            Archetype = null;
            SM.SendEvent("HireScreen");
            return;
        }

        // The default is the first available archetype the player does not own. If there is none,
        // no event is sent and the state stays as it is.
        Archetype selectArchteype = (a == null) ? SingletonConfig<ArchetypeManager>.Instance.GetAvailableArchetypes().Find(x => Singleton<Session>.Instance.Player.Archetypes.Find(y => x.Id == y.Id) == null) : a;
        if (selectArchteype != null)
        {
            SelectArchetype(selectArchteype);
        }
    }


    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is updated first, so objects match the new state before anything is rebuilt.
        activation.Update();

        if (change.To == "TalentTree")
        {
            // Entering the talent tree clears the content panel and initialises the tree with the
            // selected archetype.
            for (int i = content.transform.childCount - 1; i >= 0; --i)
            {
                Destroy(content.transform.GetChild(i).gameObject);
            }

            talentTree.Initialise(Archetype, false);
        }

        if (change.To == "UpgradeScreen" || change.To == "HireScreen")
        {
            // The hero list is rebuilt only when entering from Inactive. Moving between hire and
            // upgrade keeps the tiles and replaces only the dialog below.
            if (change.From == "Inactive")
            {
                if (change.To == "UpgradeScreen")
                {
                    Analytics.OnNavAction("heroes", "main_area", "enter");
                }
                else if (change.To == "HireScreen")
                {
                    Analytics.OnNavAction("hero_tavern", "main_area", "enter");
                }

                for (int i = content.transform.childCount - 1; i >= 0; --i)
                {
                    Destroy(content.transform.GetChild(i).gameObject);
                }
                for (int i = archetypesList.transform.childCount - 1; i >= 0; --i)
                {
                    Destroy(archetypesList.transform.GetChild(i).gameObject);
                }

                Onboarding.IOverrideTavernHeroes overrideStep = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
                // This early return also skips the dialog creation and the onboarding events
                // further down.
                if (change.To == "HireScreen" && overrideStep != null && overrideStep.RestrictTavernHeroes(true) && this.Archetype == null)
                {
                    statusText.gameObject.SetActive(true);
                    statusText.text = "TAVERN_EMPTY".Localise();

                    heroBoard.SetActive(false);
                    content.gameObject.SetActive(false);
                    return;
                }

                var archetypes = new List<Archetype>();

                // In party mode, owned heroes are shown using the player's instance, and unowned
                // ones are collected for a greyed section. In hire mode, archetypes that are
                // unowned and available are shown using the template. The title is set on each
                // pass to the same value.
                foreach (Archetype availableArchetype in SingletonConfig<ArchetypeManager>.Instance.archetypes)
                {
                    Archetype a;
                    bool display;
                    if (ShowParty)
                    {
                        a = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == availableArchetype.Id);
                        display = a != null;

                        title.text = "FE_HEROES".Localise();

                        if (!display)
                        {
                            archetypes.Add(availableArchetype);
                        }
                    }
                    else
                    {
                        a = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == availableArchetype.Id);
                        display = a == null && SingletonConfig<ArchetypeManager>.Instance.IsArchetypeAvailable(availableArchetype.Id);
                        a = availableArchetype;

                        title.text = "TAVERN_TITLE".Localise();
                    }

                        // Show archetypes the player doesn't have
                        // For party show only active archetypes
                    if (display)
                    {
                        var newButton = GameObject.Instantiate(archetypeItemPrefab);
                        HeroCollectionItem heroCollectionItem = newButton.GetComponent<HeroCollectionItem>();
                        // The badge uses a, which is declared inside the loop, so each tile's
                        // lambda checks its own hero.
                        heroCollectionItem.alertActivator = () =>
                        {
                            return a.CanUpgradeAbility();
                        };
                        heroCollectionItem.Archetype = a;
                        newButton.transform.SetParent(archetypesList.transform, false);

                        UnityEngine.UI.Button b = newButton.GetComponentInChildren<UnityEngine.UI.Button>();
                        if (b)
                        {
                            // The click passes the template. SelectArchetype maps it back to the
                            // owned instance by Id.
                            Archetype copy_a = availableArchetype;
                            b.onClick.AddListener(delegate
                            {
                                SelectArchetype(copy_a);
                            });
                        }

                        if (!ShowParty)
                        {
                            heroCollectionItem.levelGroup.SetActive(false);
                        }
                    }
                }

                // If we're in the party menu, show the other archetypes that are available but not
                // in the roster - somewhat circuitously
                if (ShowParty)
                {
                    // Unowned heroes that are available appear greyed out with their level hidden.
                    // Clicking one shows a message instead of selecting it, and unavailable ones
                    // are left out.
                    foreach (Archetype a in archetypes)
                    {
                        if( SingletonConfig<ArchetypeManager>.Instance.IsArchetypeAvailable(a.Id))
                        {
                            var newButton = GameObject.Instantiate(archetypeItemPrefab);
                            HeroCollectionItem heroCollectionItem = newButton.GetComponent<HeroCollectionItem>();
                            heroCollectionItem.Archetype = a;
                            newButton.transform.SetParent(archetypesList.transform, false);
                            UIDesaturate desat = newButton.GetComponent<UIDesaturate>();
                            desat.SetDesaturation(1.0f);
                            
                            heroCollectionItem.levelGroup.SetActive(false);

                            // Create different buttons for when the player
                            // has not mastered the hero and clicks
                            UnityEngine.UI.Button b = newButton.GetComponentInChildren<UnityEngine.UI.Button>();
                            if (b)
                            {
                                Archetype copy_a = a;
                                b.onClick.AddListener(delegate
                                {
                                    Singleton<MessageBoxManager>.Instance.Enqueue(string.Format( "TAVERN_HERO_NOT_IN_PARTY".Localise(), copy_a.archetypeName.Localise()), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, null, null, null);

                                });
                            }
                        }
                    }
                }

                // When onboarding restricts the current screen, the hero board stays hidden even
                // though the list was built.
                bool canShowHeroDetails = true;
                if(overrideStep != null )
                {
                    if (change.To == "HireScreen" && overrideStep.RestrictTavernHeroes(true))
                    {
                        canShowHeroDetails = false;
                    }
                    else if (change.To == "UpgradeScreen" && overrideStep.RestrictTavernHeroes(false))
                    {
                        canShowHeroDetails = false;
                    }


                }
                if (canShowHeroDetails == false)
                {
                    statusText.gameObject.SetActive(false);
                    heroBoard.SetActive(false);
                }
                else
                {
                    heroBoard.SetActive(true);
                    content.gameObject.SetActive(true);
                    statusText.gameObject.SetActive(false);
                }
            }
            
            // This runs on every entry to either screen, so the previous dialog is replaced and
            // never stacked.
            for (int i = content.transform.childCount - 1; i >= 0; --i)
            {
                Destroy(content.transform.GetChild(i).gameObject);
            }

            GameObject child = null;

            if (change.To == "HireScreen")
            {
                child = GameObject.Instantiate(hireHeroPrefab);

                // The requirements are indexed by the number of owned heroes, so owning 2 reads
                // entry 2, the requirement for the next hire. If the player's fame level is lower,
                // the hire dialog is greyed. A list shorter than that skips the check.
                if (SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count)
                {
                    if (SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
                    {
                        var desats = child.GetComponentsInChildren<UIDesaturate>();
                        foreach (var desat in desats)
                        {
                            desat.SetDesaturation(1.0f);
                        }
                    }
                }
            }
            else
            {
                child = GameObject.Instantiate(trainHeroPrefab);
            }

            child.transform.SetParent(content.transform, false);

            // Each prefab may carry either dialog, so both are looked for and given the selected
            // Archetype.
            TrainArchetypeDialog trainArchetypeDialog = child.GetComponent<TrainArchetypeDialog>();
            if (trainArchetypeDialog)
            {
                trainArchetypeDialog.SetArchetype(Archetype);
            }

            HireArchetypeDialog hireArchetypeDialog = child.GetComponent<HireArchetypeDialog>();
            if (hireArchetypeDialog)
            {
                hireArchetypeDialog.SetArchetype(Archetype);
            }

            // Onboarding is told which screen opened, so steps waiting on it can advance.
            if (change.To == "UpgradeScreen")
            {
                SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenPartyScreen");
            }
            else if (change.To == "HireScreen")
            {
                SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenHeroHireScreen");
            }
        }

        // Only leaving the hire screen for Inactive notifies the world map. Leaving the upgrade
        // screen does not.
        if(change.From == "HireScreen" && change.To == "Inactive")
        {
            Singleton<WorldMap>.Instance.OnTavernTapped();
        }
    }
}
