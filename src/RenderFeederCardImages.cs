/*
 * Exports feeder card images as PNG files, one card per frame. Update puts a copy of the next card
 * into the card UI, and LateUpdate renders the camera to an offscreen texture, writes the image
 * and advances the index. Both test the same condition and only LateUpdate advances curr_card, so
 * within a frame they handle the same card. Start loads the card list from the resource config.
 */
using System.Collections.Generic;
using UnityEngine;

public class RenderFeederCardImages : MonoBehaviour
{
    public Camera cam;
    public FeederCardButton CardUI;
    List<FeederCard> Cards;
    int curr_card = 0;

    /// <summary>
    /// A negative value renders every card, 0 renders none, and 5 renders indices 0 to 4.
    /// </summary>
    public int MaxNumber; // how many cards to render
    public int resWidth = 600;
    public int resHeight = 800;
    public string OutputPath;

    void Start()
    {
        Cards = SingletonConfig<ConfigResourceManager>.Instance.GetResources<FeederCard>();
    }

    private void Update()
    {
        if (curr_card < Cards.Count && (curr_card < MaxNumber || MaxNumber < 0))
        {
            FeederCard toIterate = Cards[curr_card];
            var temp = Instantiate(toIterate.gameObject);
            FeederCard iter = temp.GetComponent<FeederCard>();
            CardUI.Card = iter;

            Destroy(temp);
            Debug.Log("Rendering " + toIterate.cardName);
        }
    }

    private void LateUpdate()
    {
        if (curr_card < Cards.Count && (curr_card < MaxNumber || MaxNumber < 0))
        {
            // Uses a 24-bit depth buffer. ReadPixels reads from RenderTexture.active, so the
            // texture the camera just drew into is made active first, and both links are cleared
            // afterwards.
            RenderTexture renderTexture = new RenderTexture(resWidth, resHeight, 24);
            cam.targetTexture = renderTexture;
            Texture2D bakedTexture = new Texture2D(resWidth, resHeight, TextureFormat.ARGB32, false);

            cam.Render();
            RenderTexture.active = renderTexture;

            bakedTexture.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
            cam.targetTexture = null;
            RenderTexture.active = null;
            Destroy(renderTexture);

            byte[] bytes = bakedTexture.EncodeToPNG();

            var Mypath = Application.dataPath + "/../.."; // two levels above the asset directory
            // Any OutputPath other than the empty string replaces the default folder.
            if (OutputPath != string.Empty)
            {
                Mypath = OutputPath;
            }

            // Files are named by the rarity's integer value and the localised card name, so rarity
            // 2 gives a name starting "2_".
            string path = string.Format("{0}/{1}_{2}.png", Mypath, (int)Cards[curr_card].rarity, Cards[curr_card].cardName.Localise());

            System.IO.File.WriteAllBytes(path, bytes);
            Debug.Log(string.Format("Took screenshot to: {0}", path));

            curr_card += 1;
        }
    }
}
