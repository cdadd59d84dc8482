/*
 * Keeps a serialised string-to-tag table and adds string extensions that return the
 * LocalisationManager's text for a string, or the string itself when no manager instance exists.
 */
using UnityEngine;
using AdvancedInspector;

public class LocalisationIgnoreList : MonoBehaviour {

	[System.Serializable]
	public class StringSet : UDictionary<string,string>{}
	
	public StringSet ignoreList;		// key: string, value: tag
}

public static class StringExtension{
	public static string Localise(this string str, string tag){
		return Localise(tag);
	}
	public static string Localise(this string str){
		if(Singleton<LocalisationManager>.Instance){
			return Singleton<LocalisationManager>.Instance.GetLocalisedText(str);
		}
		return str;
	}
}
