using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Wrapper class for Evo recipes.
/// </summary>
public class EvoRecipeBook : MonoBehaviour
{
    //- Embedded Class ---------------------------------------------------------

    /// <summary>
    /// And embedded class so that we can display Recipes with a Name in the inspector viewer.
    /// </summary>
    [Serializable]
    public class NamedRecipe
    {
        // Data.
        public string name;
        /// <summary>
        /// The evolution levels in the order they appear in the list.
        /// </summary>
        public List<EvolutionLevel> recipe;

        // Overrides.
        public override string ToString()
        {
            return name;
        }
    }
    //- Fields -----------------------------------------------------------------

    // Holds all of the Evo recipes
    public List<NamedRecipe> recipes;
}
