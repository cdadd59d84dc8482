/*
 * Card pack button that, whenever a store item is assigned, runs the base setup and ToggleDetails.
 * It then sets desaturation 1.0 on buyFragments and on every quantity and free option after the
 * first.
 */
using UnityEngine;

public class OnboardingCardPackButton : CardPackButton
{
    /// <summary>
    /// The pack's quantity options are its "get" toggles.
    /// </summary>
    private System.Collections.Generic.List<UnityEngine.UI.Toggle> displayQuantities { get { return get; } }

    public override StoreItem StoreItem
    {
        set
        {
            base.StoreItem = value;

            ToggleDetails();

            // Starting at index 1 leaves the first option untouched, and the component is added
            // only when absent, so assigning the item again reuses it.
            for (int i = 1; i < displayQuantities.Count; ++i)
            {
                if (displayQuantities[i].GetComponent<UIDesaturate>() == null)
                {
                    displayQuantities[i].gameObject.AddComponent<UIDesaturate>();
                }

                displayQuantities[i].GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
            // The free options get the same treatment, again skipping index 0.
            for (int i = 1; i < free.Count; ++i)
            {
                if (free[i].GetComponent<UIDesaturate>() == null)
                {
                    free[i].gameObject.AddComponent<UIDesaturate>();
                }

                free[i].GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
            if (buyFragments.GetComponent<UIDesaturate>() == null)
            {
                buyFragments.gameObject.AddComponent<UIDesaturate>();
            }

            buyFragments.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        }
    }
}
