/*
 * Walks the player through upgrading one configured card in hero management. SendEvent refuses all
 * events until bit 0 of the star value for the required dungeon is set. Each state change locks or
 * unlocks hero management buttons and shows a numbered message. Each frame, Update places tap
 * markers and strips card interactions according to the current state. The step completes when the
 * player's collection holds the configured card at a level above 0 and hero management is closed.
 * Finished re-enables the buttons that earlier states disabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using AdvancedInspector;

namespace Onboarding
{
public class BHH_UpgradeCard : OnboardingStep, IDisableMapItems
{
    /// <summary>
    /// Read only through GetDungeonStars in SendEvent.
    /// </summary>
    public Dungeon dungeonToHaveCompleted;
    [SerializeField, JsonProperty, Inspect]
    private RuntimeCardReference cardToUpgrade;
    public override bool SendEvent(string e)
    {
        // This gate is skipped when no DungeonManager exists. For example, a star value of 2
        // (binary 10) gives 2 & 1 = 0, so the event is refused. A value of 3 gives 1, and the
        // normal transition check follows.
        if ((SingletonConfig<DungeonManager>.Instance != null) && ((SingletonConfig<DungeonManager>.Instance.GetDungeonStars(this.dungeonToHaveCompleted) & 1) == 0))
        {
            return false;
        }
        if (this.SM.HasTransition(e))
        {
            this.SM.SendEvent(e);
            return true;
        }
        return false;
    }

    protected override void Update()
    {
        base.Update();
        if (SM.CurrentState == "Intro")
        {
            // CreateTapOnHeroesSideButton is called on every frame spent in Intro.
            CreateTapOnHeroesSideButton();
        }
        else if ((SM.CurrentState == "CardScreen") && (Tapper == null))
        {
            // Runs only while no tap marker exists. Click listeners are removed from all
            // collection cards. Only deck buttons showing cardToUpgrade are left interactable.
            // CreateTapHere is called for a matching button while Tapper is still null.
            CardButtonNew[] collectionCardButtons = Singleton<HeroManagementUI>.Instance.deckManagement.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>();
            for (int i = 0; i < collectionCardButtons.Length; i++)
            {
                Button collectionButton = collectionCardButtons[i].gameObject.GetComponent<Button>();
                if (collectionButton)
                {
                    collectionButton.onClick.RemoveAllListeners();
                }
            }
            foreach (Transform deckEntry in Singleton<HeroManagementUI>.Instance.deckManagement.cardsInDeckLayout.transform)
            {
                CardButtonSmall deckCardButton = deckEntry.GetComponentInChildren<CardButtonSmall>();
                // A deck entry with no Card counts as not the target, so its button is made
                // non-interactable.
                bool isCardToUpgrade = false;
                if (deckCardButton.Card && (deckCardButton.Card.Id == cardToUpgrade.Id))
                {
                    isCardToUpgrade = true;
                }
                Button deckButton = deckEntry.GetComponentInChildren<Button>();
                if (deckButton)
                {
                    deckButton.interactable = isCardToUpgrade;
                }
                if ((Tapper == null) && isCardToUpgrade)
                {
                    CreateTapHere(deckButton.gameObject);
                }
            }
        }
        else if ((SM.CurrentState == "AddBoosters") && (Tapper == null))
        {
            // Targets the first InventoryItemUI under the upgrade inventory list. If none exists
            // yet, no marker is placed and the check repeats next frame.
            InventoryItemUI ui = Singleton<HeroManagementUI>.Instance.cardUpgrade.inventoryList.GetComponentInChildren<InventoryItemUI>();
            if (ui)
            {
                CreateTapHere(ui.gameObject);
            }
        }
        else if ((SM.CurrentState == "CloseHeroManagement") && (Tapper == null))
        {
            // Removes listeners in the same way as CardScreen, but here every deck button is made
            // non-interactable, including the target card's.
            CardButtonNew[] collectionCardButtons = Singleton<HeroManagementUI>.Instance.deckManagement.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>();
            for (int j = 0; j < collectionCardButtons.Length; j++)
            {
                Button collectionButton = collectionCardButtons[j].gameObject.GetComponent<Button>();
                if (collectionButton)
                {
                    collectionButton.onClick.RemoveAllListeners();
                }
            }
            foreach (Transform deckEntry in Singleton<HeroManagementUI>.Instance.deckManagement.cardsInDeckLayout.transform)
            {
                Button deckButton = deckEntry.GetComponentInChildren<Button>();
                if (deckButton)
                {
                    deckButton.interactable = false;
                }
            }
        }
        // Checked every frame in every state. It needs a collection entry with the target Id and
        // Level above 0, and hero management present and closed.
        for (int k = 0; k < Singleton<Session>.Instance.Player.Collection.Count; k++)
        {
            if ((Singleton<Session>.Instance.Player.Collection[k].Id == cardToUpgrade.Id) && (Singleton<HeroManagementUI>.Instance && !Singleton<HeroManagementUI>.Instance.IsOpen()) && (Singleton<Session>.Instance.Player.Collection[k].Level > 0))
            {
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                UnityEngine.Object.Destroy(base.gameObject);
            }
        }
    }

    /// <summary>
    /// Called by name through Invoke in the UpgradeCard state, so renaming it breaks that string
    /// reference. The layout is rebuilt immediately so the details panel is laid out before the use
    /// and shop buttons are disabled and the upgrade button is marked.
    /// </summary>
    public void CreateUpgradeTapIndicator()
    {
        CardDetails cardDetails = Singleton<HeroManagementUI>.Instance.deckManagement.cardDetailsPosition.GetComponentInChildren<CardDetails>();
        if (cardDetails)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardDetails.transform as RectTransform);
            DisableButton(cardDetails.useButton.gameObject);
            DisableButton(cardDetails.shopButton.gameObject);
            CreateTapHere(cardDetails.upgradeButton.gameObject);
        }
    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        base.OnStateMachineStateChange(change);
        if (change.To == "Intro")
        {
            // The missions side button is disabled here and re-enabled only in Finished.
            Singleton<FrontEnd>.Instance.missionsSideButton.DisableButton();
            Singleton<HeroManagementUI>.Instance.SkillsHidden = true;
        }
        else if (change.To == "HeroManagement")
        {
            // Selects the initial archetype, locks back, talents and train, shows message 0, and
            // marks the cards button.
            Singleton<HeroManagementUI>.Instance.SelectArchetype(SingletonConfig<ArchetypeManager>.Instance.initialArchetype);
            DisableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
            CreateMessageUI(0);
            CreateTapHere(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
        }
        else if (change.To == "CardScreen")
        {
            // Repeats the HeroManagement locks and adds fusion, both arrows and hire. Clearing the
            // marker and message lets Update place a new marker on the target deck card.
            Singleton<HeroManagementUI>.Instance.SelectArchetype(SingletonConfig<ArchetypeManager>.Instance.initialArchetype);
            DisableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.fusionButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.deckManagement.leftArrowButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.deckManagement.rightArrowButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.hireButton.gameObject);
            DestroyTapHere();
            DestroyUIElement();
        }
        else if (change.To == "UpgradeCard")
        {
            // The 0.3-second delay comes before the upgrade button is marked.
            Invoke("CreateUpgradeTapIndicator", 0.3f);
        }
        else if (change.To == "AddBoosters")
        {
            // Shows message 1 and clears the old marker. Update then places a new one on the first
            // inventory item.
            CreateMessageUI(1);
            DestroyTapHere();
            DisableButton(Singleton<HeroManagementUI>.Instance.cardUpgrade.shopButton.gameObject);
        }
        else if (change.To == "PromptUpgrade")
        {
            CreateMessageUI(2);
            CreateTapHere(Singleton<HeroManagementUI>.Instance.cardUpgrade.upgradeButton.gameObject);
        }
        else if (change.To == "CloseHeroManagement")
        {
            // The back button, disabled since HeroManagement, is enabled here and marked as the
            // way out. The cards button is disabled until Finished.
            EnableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
            DisableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
            CreateMessageUI(3);
            CreateTapHere(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
        }
        else if (change.To == "Finished")
        {
            // Re-enables the buttons that earlier states disabled. The back button was already
            // enabled in CloseHeroManagement.
            DestroyUIElement();
            DestroyTapHere();
            Singleton<FrontEnd>.Instance.missionsSideButton.EnableButton();
            EnableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.fusionButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.deckManagement.leftArrowButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.deckManagement.rightArrowButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.hireButton.gameObject);
        }

    }

    public override bool NeedsToComplete(string e)
    {
        if (SM.CurrentState != "Inactive")
        {
            // CanTapHeroManagementCards, InteractWithMap and CardDragInDeckManagement are claimed
            // in every state except Inactive. CanCloseCardDetails is claimed only in UpgradeCard
            // or CardScreen. CardUpgrade is claimed always.
            if (e == "CanTapHeroManagementCards")
            {
                return true;
            }
            if (e == "InteractWithMap")
            {
                return true;
            }
        }
        if (e == "CanCloseCardDetails")
        {
            if ((SM.CurrentState == "UpgradeCard") || (SM.CurrentState == "CardScreen"))
            {
                return true;
            }
        }
        if (e == "CardUpgrade")
        {
            return true;
        }
        if ((e == "CardDragInDeckManagement") && (SM.CurrentState != "Inactive"))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false for every map location.
    /// </summary>
    public bool IsDisabled(FrontEnd.MapLocation loc)
    {
        return false;
    }
}
}
