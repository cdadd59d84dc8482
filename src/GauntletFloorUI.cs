/*
 * Displays one gauntlet floor card. Setting FloorNum loads that floor from the current event and
 * redraws its title, battle count, element icons and visible hero slots. SetDesaturation greys the
 * card out when it is locked. The desaturation flag is stored so that a later Refresh reapplies
 * the same state to newly built content.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class GauntletFloorUI : MonoBehaviour {
    [SerializeField]
    private GauntletRecolouredElementChanger backgroundColourChanger;
    [SerializeField]
    private LayoutElement layoutElement;

    [SerializeField]
    private GameObject[] heroSlots;

    public TextMeshProUGUI title;
    public TextMeshProUGUI battlesText;
    public RectTransform elementContainer;
    public Image elementPrefab;
    
    [SerializeField]
    private UIDesaturate desaturate;
    private bool shouldBeDesaturated;

    /// <summary>
    /// -1 makes the first assignment, including floor 0, differ and trigger Refresh.
    /// </summary>
    private int floorNum = -1;
    public int FloorNum {
        get {
            return floorNum;
        }
        set {
            // Assigning the same floor again does not redraw.
            if(value == floorNum) {
                return;
            }
            floorNum = value;

            Refresh();
        }
    }

    /// <summary>
    /// The layout element's minimum height, which the floor list multiplies by its floor count to
    /// size itself.
    /// </summary>
    public float DisplayHeight {
        get {
            return layoutElement.minHeight;
        }
    }

    public void SetDesaturation(bool isDesaturated)
    {
        // The flag starts false, so a first call with false changes nothing.
        if (shouldBeDesaturated == isDesaturated)
        {
            return;
        }

        shouldBeDesaturated = isDesaturated;
        desaturate.SetDesaturation(isDesaturated ? 1f : 0f);
        var recolourChangers = GetComponentsInChildren<GauntletColouredSpriteElementChanger>();
        var colourChangers = GetComponentsInChildren<GauntletRecolouredElementChanger>();
        // Disabling the element changers stops their Update from recolouring the card while it is
        // greyed out; they are re-enabled when desaturation is cleared.
        for(int i = 0; i < recolourChangers.Length; i++)
        {
            recolourChangers[i].enabled = !isDesaturated;
        }
        for(int i = 0; i < colourChangers.Length; i++)
        {
            colourChangers[i].enabled = !isDesaturated;
        }
    }

    // Use this for initialization
    private void Start() {

    }

    private void Refresh() {
        GauntletFloor floor = SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[floorNum];

        //Clear elements
        foreach (Transform child in elementContainer) {
            // Destroy takes effect at the end of the frame, so the loop still visits every
            // existing child.
            Destroy(child.gameObject);
        }

        //Show hero slots based on floor size
        for(int h = 0; h < heroSlots.Length; h++) {
            // With a partySize of 3, slots 0 to 2 are shown and the rest hidden; a partySize
            // larger than heroSlots.Length shows every slot.
            heroSlots[h].SetActive(h < floor.partySize);
        }

        //Generate elements
        Card.ECardElement[] floorElements = floor.GetFloorElements();
        
        for (int e = 0; e < floorElements.Length; e++) {
            Sprite elementIcon = SingletonConfig<CardManager>.Instance.GetElementIcon(floorElements[e]);
            GameObject newElement = Instantiate(elementPrefab.gameObject);
            Image newImage = newElement.GetComponent<Image>();
            newImage.sprite = elementIcon;

            RectTransform elementTransform = newElement.transform as RectTransform;
            elementTransform.SetParent(elementContainer, false);
        }

        //Show title & battle count
        title.text = StringExtension.Localise(floor.name);
        string battlesTextRaw = StringExtension.Localise("GAUNTLET_DUNGEONS");
        // The room count is substituted only if the text has a placeholder.
        if (battlesTextRaw.IndexOf("{0") != -1) {
            battlesTextRaw = string.Format(battlesTextRaw, floor.rooms.Count.ToString());
        }
        battlesText.text = battlesTextRaw;

        if (desaturate != null)
        {
            // Registers the newly created children before reapplying the stored state.
            desaturate.AddMissingDefaultStateItems();
            desaturate.SetDesaturation(shouldBeDesaturated ? 1f : 0f);
        }
        backgroundColourChanger.ShowElements(SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements);   
    }
}
