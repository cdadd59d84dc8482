/*
 * Shows which passive, active and trait ability an archetype has equipped, and lets the player
 * cycle each slot by clicking it. Initialise stores the archetype, tints the background, then
 * Refresh fills all three slots. Each slot's button calls ToggleAbility, which asks the player to
 * equip the next equippable ability and passes Refresh as the callback, so the slots redraw from
 * the result. currentlySelectedAbilities holds each slot's position in its equippable list, so
 * SetUpAbility must have run for a type before that slot's button is clicked.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AbilitiesEquippedUI : MonoBehaviour 
{
    public Image BG;
    
    public GameObject passiveAbility;
    public TextMeshProUGUI passiveAbilityName;
    public Image passiveAbilityIcon;
    
    public GameObject activeAbility;
    public TextMeshProUGUI activeAbilityName;
    public Image activeAbilityIcon;
    
    public GameObject traitAbility;
    public TextMeshProUGUI traitAbilityName;
    public Image traitAbilityIcon;

    public Archetype Archetype { get; set; }
    /// <summary>
    /// Index of the equipped ability within GetEquippableAbilities for each type, or -1 for none;
    /// rewritten on every Refresh.
    /// </summary>
    Dictionary<ArchetypeAbility.AbilityType, int> currentlySelectedAbilities = new Dictionary<ArchetypeAbility.AbilityType, int>();

    public void Initialise(Archetype archetype)
    {
        Archetype = archetype;

        // Only the first element is used, so the archetype needs at least one; the chosen colour
        // is then handed to the desaturate component as its default.
        BG.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
        var uiDesaturate = BG.GetComponent<UIDesaturate>();
        uiDesaturate.SetDefaultColor(BG, BG.color);
        
        Refresh();
    }

    public void Refresh()
    {
        SetUpAbility(ArchetypeAbility.AbilityType.Passive);
        SetUpAbility(ArchetypeAbility.AbilityType.Active);
        SetUpAbility(ArchetypeAbility.AbilityType.Trait);
    }

    void SetUpAbility(ArchetypeAbility.AbilityType type)
    {
        GameObject holder;
        TextMeshProUGUI ability;
        Image abilityIcon;
        
        switch(type)
        {
            case ArchetypeAbility.AbilityType.Passive:
                holder = passiveAbility;
                ability = passiveAbilityName;
                abilityIcon = passiveAbilityIcon;
                break;
            case ArchetypeAbility.AbilityType.Active:
                holder = activeAbility;
                ability = activeAbilityName;
                abilityIcon = activeAbilityIcon;
                break;
            case ArchetypeAbility.AbilityType.Trait:
            // Any type other than passive or active falls through to the trait widgets.
            default:
                holder = traitAbility;
                ability = traitAbilityName;
                abilityIcon = traitAbilityIcon;
                break;
        }

        var equippedAbility = Archetype.GetEquippedAbility(type);
        var abilities = Archetype.GetEquippableAbilities(type);

        if(equippedAbility != null)
        {
            ability.text = equippedAbility.abilityName.Localise();
            abilityIcon.enabled = true;
            abilityIcon.sprite = equippedAbility.icon;
            // FindIndex gives -1 if the equipped ability is absent from the equippable list, and
            // the cycle then treats the slot as empty.
            currentlySelectedAbilities[type] = abilities.FindIndex(x => x == equippedAbility);
        }
        else
        {
            ability.text = "None".Localise();
            abilityIcon.enabled = false;
            currentlySelectedAbilities[type] = -1;
        }

        var button = holder.GetComponent<Button>();
        // Listeners are cleared first because Refresh reruns this after every equip; without it
        // one click would call ToggleAbility several times.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => ToggleAbility(type));
    }

    void ToggleAbility(ArchetypeAbility.AbilityType type)
    {
        var abilities = Archetype.GetEquippableAbilities(type);

        if(abilities.Count == 0)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                string.Format("There aren't any {0} abilities unlocked".Localise(), type.ToString().Localise()),
                true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });   
            return; 
        }

        // Steps through -1, 0, ..., Count-1 and back to -1: with three abilities, index 2 becomes
        // 3, wraps to -1 and unequips the slot.
        currentlySelectedAbilities[type]++;
        if(currentlySelectedAbilities[type] >= abilities.Count)
        {
            currentlySelectedAbilities[type] = -1;
        }

        ArchetypeAbility newAbility = null;

        if(currentlySelectedAbilities[type] != -1)
        {
            newAbility = abilities[currentlySelectedAbilities[type]];            
        }
        
        // The stored index is recomputed from the actually equipped ability when Refresh runs as
        // the callback.
        Singleton<Session>.Instance.Player.EquipAbility(Archetype, type, newAbility, () => Refresh());
    }
}
