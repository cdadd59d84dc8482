/*
 * Shows one feeder card: assigning Card fills the title, streams the icon sprite and sets rarity
 * and element art from the CardManager config. LateUpdate picks front or back from the Y rotation
 * that RotateTo tweens, and keeps the front transparent until the sprite streamer is ready.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FeederCardButton: MonoBehaviour,IOnDemandDisplayStatus {
	public TextMeshProUGUI title;
	public Image glow;
	public Image icon;
	public Image rarity;
	public Image border;
    public Image titleBG;
	public Image rarityBG;
    public Image elementGem;
	public GameObject amountLeft;
	public Button removeButton;
	public CanvasGroup FrontCanvas;
	public GameObject Back;


	FeederCard card;
	public ICardFeeder Feeder {
	    get { return Card; }
	}

    private SpriteStreamer streamer;
    private float fader;
	public bool isReadyToDisplay { get { return streamer != null && streamer.isReadyToDisplay; } }

    public FeederCard Card
    {
        get { return card; }
        set {
            // Reassigning the same card does nothing, so the widgets are refreshed only when the
            // card changes.
            if (card == value) return;

            card = value;
            
			title.text = card.cardName.Localise(); 
            streamer = icon.GetComponent<SpriteStreamer>();
            if (streamer == null)
            {
                streamer = icon.gameObject.AddComponent<SpriteStreamer>();            
            }

            streamer.Sprite = card.onDemandSprite;
			
			// The rarity's integer value indexes rarityIcons, so the array order must follow the
			// enum.
			rarity.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)value.rarity];

			if(elementGem)
			{
				if (value.Element != global::Card.ECardElement.Neutral)
				{
					elementGem.gameObject.SetActive(true);
					elementGem.sprite = SingletonConfig<CardManager>.Instance.ElementSprites[(int)value.Element].ElementIcon;
				}
				else{
					elementGem.gameObject.SetActive(false);
				}
			}
       
			


        }
    }


    private void LateUpdate() {
		if(FrontCanvas)
		{
			float y = transform.eulerAngles.y;

			// eulerAngles.y lies in 0..360, so 45 or 315 shows the front and 180 shows the back.
			if(Mathf.Abs(y) < 90 || Mathf.Abs(y) > 270)
			{
				FrontCanvas.alpha = isReadyToDisplay? 1:0;
				if(Back)
				{
					Back.SetActive(false);
				}
				
			}
			else
			{
				FrontCanvas.alpha = 0;
				if(Back)
				{
					Back.SetActive(true);
				}
			}
		}
    }

	public void RotateTo(float angle)
	{
		iTween.RotateTo(gameObject,iTween.Hash("rotation",new Vector3(0,angle,0),"islocal",true,"time",0.5f));
	}


	public void SetIconToNeutralAndDesaturate(Card.ECardRarity rarity)
    {
        // The setter refreshes icon, rarity and gem first; the title is then replaced with a
        // question mark.
        Card = Globals.GetFeederCard(rarity, global::Card.ECardElement.Neutral);

        var uiDesaturate = icon.GetComponent<UIDesaturate>();
        if (uiDesaturate == null)
            uiDesaturate = icon.gameObject.AddComponent<UIDesaturate>();

        uiDesaturate.SetDesaturation(1);

        title.text = "?";
    }
}
