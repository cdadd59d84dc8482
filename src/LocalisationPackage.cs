using UnityEngine;
using System.Collections.Generic;
using TMPro;

[System.Serializable]
public class OnDemandMaterial : OnDemandReference<Material, Material> { }

[System.Serializable]
public class OnDemandTextMeshProFont : OnDemandReference<TMP_FontAsset, TMP_FontAsset> { }

//! \class LocalisationPackage
//!
//! This is the class that holds the specific language package information. Everytime we switch between the language, we'll load up the related prefab.
//! This object will stay alive until the game exits, and will hold all the necessary value per language, and the loaded materials and font etc.
//! At any given moment there iss only one active localisation package.
public class LocalisationPackage : MonoBehaviour
{
    //! \class SSDictionary
    //!
    //! Basically a helper class to hold a list of string that each string maps to another string. This is our localized string data.
    [System.Serializable]
    public class SSDictionary : AdvancedInspector.UDictionary<string, string> { }

    public string language;
    public string languageString; // i.e. Deutsch, Русский etc.
    public string iTunesLocale;
    public string extraCharacters;
    public List<OnDemandMaterial> materials;
    public OnDemandTextMeshProFont font;

    [HideInInspector]
    public SSDictionary lookUp; //! This is basically the sheet in directus, include tags and localized texts in this language.

    public List<Material> Materials {

        get
        {
            List<Material> results = new List<Material>();
            // Builds a new list on every call. GetReference is only meaningful after LoadResources
            // has loaded each reference.
            materials.ForEach(x => results.Add(x.GetReference()));
            return results;
        }
    }

    public TMP_FontAsset Font
    {
        get
        {
          // Valid only after LoadResources has loaded the font.
          return font.GetReference();
        }
    }


    //! \method LoadResources
    //!
    //! This is the method that loads all the resources for this language.
    public System.Collections.IEnumerator LoadResources()
    {
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        materials.ForEach(x => loader.AddReference(x, null));

        loader.AddReference(font, null);

        // The manager is passed as the host, presumably for running the loads, so loading runs on
        // it rather than on this package.
        loader.Load(LocalisationManager.Instance);

        while (!loader.HasLoaded)
        {
            // Update returning false is treated as a download failure. The session state machine
            // is told, and loading stops without finishing the remaining references.
            if (loader.Update())
            {
                if (loader.HasLoaded)
                {
                    break;
                }
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }

            // Polls once per frame until every reference reports loaded.
            yield return new WaitForEndOfFrame();
        }
    }


    //! This is the main method to do text lookups for localized text based on the tag and language by accessing localized string data in its LookUp dictianory.
    public string GetLocalisedText(string tag)
    {
        // Null and empty tags give an empty string, never the tag.
        if (tag == null || tag == string.Empty)
        {
            return string.Empty;
        }

        string result = string.Empty;

        // There might be some tags that doesn't haveset the value, er.g, "CAMP_BUILDING_HELP_LECTERN_TITLE", simply return the tag itself in that case.
        if (!lookUp.TryGetValue(tag, out result))
        {
            // A tag missing from the lookup sheet is shown as the tag itself, so untranslated keys
            // stay visible instead of appearing blank.
            result = tag;
        }
       
        return result;
    }
}
