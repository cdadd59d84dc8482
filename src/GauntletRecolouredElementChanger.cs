/*
 * Tints two stacked images with the colours of a set of card elements. One element gives a single
 * solid colour, while several are cross-faded in turn by following a shared
 * GauntletEventUIColourCycle obtained from GauntletUI. ShowElements builds the colour list, and
 * Update keeps the images in step with the cycle's current index and progress each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GauntletRecolouredElementChanger : MonoBehaviour {
    [SerializeField]
    private Image colourElementA;

    [SerializeField]
    private Image colourElementB;

    GauntletEventUIColourCycle colourCycle;
    List<Color> titleBackgroundSpritesToCycle = new List<Color>();
    /// <summary>
    /// Cycle index that the current A/B colours were set for.
    /// </summary>
    int lastIndex;

    public void ShowElements(Card.ECardElement[] elements, bool useDark = true) {
        // Reference equality: passing the same array instance is ignored, while a new array with
        // equal contents rebuilds the colours.
        if (colourCycle != null && colourCycle.elements == elements) {
            return; //no changes
        }

        colourCycle = Singleton<GauntletUI>.Instance.GetEventColourCycle(elements);
        
        titleBackgroundSpritesToCycle.Clear();
        //Generate elements/sprite cycle
        for (int e = 0; e < elements.Length; e++) {
            if (useDark)
            {
                // Colours are looked up by using the element's enum value as an index into
                // ElementSprites.
                titleBackgroundSpritesToCycle.Add(SingletonConfig<CardManager>.Instance.ElementSprites[(int)elements[e]].dungeonInfoColorDark);
            }
            else
            {
                titleBackgroundSpritesToCycle.Add(SingletonConfig<CardManager>.Instance.ElementSprites[(int)elements[e]].dungeonInfoColor);
            }
        }

        //No elements, no need to continue
        if (titleBackgroundSpritesToCycle.Count < 1) {
            // With no elements, the images keep whatever state they had.
            return;
        } else if(titleBackgroundSpritesToCycle.Count == 1) {
            //Only 1 element, show it
            colourElementA.color = titleBackgroundSpritesToCycle[0];
            // Alpha is forced to 1 so the single colour shows fully opaque, whatever alpha the
            // source colour or an earlier fade left.
            Color tmpCol = colourElementA.color;
            tmpCol.a = 1f;
            colourElementA.color = tmpCol;

            colourElementA.gameObject.SetActive(true);
            colourElementB.gameObject.SetActive(false);
        } else {
            //Cycle multiple colours
            colourElementA.gameObject.SetActive(true);
            colourElementB.gameObject.SetActive(true);
            SetColours();
        }

        // Calling Update straight away applies the fade without waiting a frame.
        Update();
    }

    void Update () {
        if(titleBackgroundSpritesToCycle.Count <= 1) {
            return;
        }


        // Colours are reassigned only when the cycle moves to a new element.
        if (lastIndex != colourCycle.currentElementIdx) {
            SetColours();
        }

        //Show A Fade out, so B can fade in
        Color tmpCol = colourElementA.color;
        tmpCol.a = colourCycle.currentProgess;
        colourElementA.color = tmpCol;
        
    }

    private void SetColours() {
        lastIndex = colourCycle.currentElementIdx;
        // With 3 colours and index 2, A shows colour 2 and B wraps to colour 0.
        colourElementA.color = titleBackgroundSpritesToCycle[lastIndex];

        int nextIndex = lastIndex + 1;
        if (nextIndex >= titleBackgroundSpritesToCycle.Count) {
            nextIndex = 0;
        }

        colourElementB.color = titleBackgroundSpritesToCycle[nextIndex];
    }
}
