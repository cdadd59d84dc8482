/*
 * Shows a wildcard: assigning Card sets the localised title and streams its sprite, fetching or
 * adding a SpriteStreamer on the image. LateUpdate fades the main canvas in once the sprite is
 * ready and, when front and back both exist, shows the front for Y rotations below 90 or above 270
 * and the back otherwise. RotateTo tweens that rotation over half a second, only when both faces
 * exist.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WildcardButton : MonoBehaviour,IOnDemandDisplayStatus {
	public Image image;
	public TextMeshProUGUI title;
	public CanvasGroup canvas;
	public GameObject amountLeft;
	public Button removeButton;
	public GameObject selected;
	public CanvasGroup FrontCanvas;
	public GameObject Back;

	Wildcard card;
	private SpriteStreamer streamer;
	public bool isReadyToDisplay { get { return streamer != null && streamer.isReadyToDisplay; } }

    public Wildcard Card
    {
        get { return card; }
        set {
            if (card == value) return;

            card = value;

			title.text = card.title.Localise();
			streamer = image.GetComponent<SpriteStreamer>();
            if (streamer == null)
            {
                streamer = image.gameObject.AddComponent<SpriteStreamer>();           
            }

            streamer.Sprite = card.sprite;       
        }
    }

    // Private Functions

    private void LateUpdate() {
		if(canvas != null)
			canvas.alpha = isReadyToDisplay? 1:0;

		if(FrontCanvas &&Back)
		{
			float y = transform.eulerAngles.y;

			if(Mathf.Abs(y) < 90 || Mathf.Abs(y) > 270)
			{
				FrontCanvas.alpha = 1;
				Back.SetActive(false);
			}
			else
			{
				FrontCanvas.alpha = 0;
				Back.SetActive(true);
			}
		}
    }

	public void RotateTo(float angle)
	{
		if(FrontCanvas && Back)
		{
			iTween.RotateTo(gameObject,iTween.Hash("rotation",new Vector3(0,angle,0),"islocal",true,"time",0.5f));
		}
	}
}
