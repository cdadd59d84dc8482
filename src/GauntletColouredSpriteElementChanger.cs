/*
 * Drives two title banner images from an element colour cycle obtained from GauntletUI.
 * ShowElements picks one sprite per element and sets up the images. Each frame, Update swaps
 * sprites when the cycle's index moves and sets A's alpha from the cycle's progress, while B holds
 * the next element's sprite.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GauntletColouredSpriteElementChanger : MonoBehaviour
{
    [SerializeField]
    List<Sprite> titleBannerBackgrounds;
    [SerializeField]
    Image titleBackgroundA;
    [SerializeField]
    Image titleBackgroundB;

    List<Sprite> titleBackgroundSpritesToCycle = new List<Sprite>();

    GauntletEventUIColourCycle colourCycle;
    int lastIndex;

    public GauntletColouredSpriteElementChanger()
    {

    }

    public void ShowElements( Card.ECardElement[] elements )
    {
        // Arrays compare by reference here, so only the very same array skips the rebuild; a new
        // array with equal contents still fetches a new cycle.
        if (colourCycle!= null && colourCycle.elements == elements)
        {
            return;
        }

        colourCycle = Singleton<GauntletUI>.Instance.GetEventColourCycle(elements);
        titleBackgroundSpritesToCycle.Clear();
        for (int i = 0; i < elements.Length; i++)
        {
            // The element enum's integer value indexes titleBannerBackgrounds, so that list needs
            // a sprite at every element value passed in.
            titleBackgroundSpritesToCycle.Add(titleBannerBackgrounds[(int)elements[i]]);
        }

        // An empty element array leaves both images as they were, though colourCycle has already
        // been replaced.
        if (titleBackgroundSpritesToCycle.Count < 1)
        {
            return;
        }
        else if (titleBackgroundSpritesToCycle.Count == 1)
        {
            titleBackgroundA.sprite = titleBackgroundSpritesToCycle[0];
            Color c = titleBackgroundA.color;
            c.a = 1.0f;
            titleBackgroundA.color = c;

            titleBackgroundA.gameObject.SetActive(true);
            titleBackgroundB.gameObject.SetActive(false);
        }
        else
        {
            titleBackgroundA.gameObject.SetActive(true);
            titleBackgroundB.gameObject.SetActive(true);

            SetSprites();
        }

        // Applies the fade alpha at once instead of waiting a frame.
        Update();
    }

    private void Update()
    {
        if (titleBackgroundSpritesToCycle.Count <= 1)
        {
            return;
        }

        if (lastIndex != colourCycle.currentElementIdx)
        {
            SetSprites();
        }

        Color c = titleBackgroundA.color;
        // Progress is back near 1 right after the index advances, so A, now holding the new
        // current sprite, starts opaque and fades out while B's alpha is left unchanged.
        c.a = colourCycle.currentProgess;
        titleBackgroundA.color = c;
    }

    private void SetSprites()
    {
        lastIndex = colourCycle.currentElementIdx;

        titleBackgroundA.sprite = titleBackgroundSpritesToCycle[lastIndex];

        // Wraps around: with three sprites and index 2, B gets sprite 0.
        int nextIndex = lastIndex + 1;
        if (nextIndex >= titleBackgroundSpritesToCycle.Count)
        {
            nextIndex = 0;
        }

        titleBackgroundB.sprite = titleBackgroundSpritesToCycle[nextIndex];
    }
}
