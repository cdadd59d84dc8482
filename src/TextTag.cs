/*
 * Shows the localised form of _Tag in the TextMeshPro text on the same object; Update retries each
 * frame until the localisation manager exists and one localisation has succeeded, and setting Tag
 * re-localises at once.
 */
using UnityEngine;
using TMPro;

public class TextTag : MonoBehaviour
{
	TextMeshProUGUI text;
	bool initialised = false;

	public string _Tag = "";

	#region Private Methods

	public void LocaliseTag()
	{
		TextMeshProUGUI text_face = GetComponent<TextMeshProUGUI>();
		if (text_face && Singleton<LocalisationManager>.Instance)
		{
			text_face.text = _Tag.Localise();
			initialised = true;
		}
	}

	public string Tag
	{
		get { return _Tag; }
		set { _Tag = value; LocaliseTag(); }
	}

	#endregion

	#region MonoBehaviour

	private void Start()
	{
		LocaliseTag();
	}

	void Update()
	{
		if (!initialised && Singleton<LocalisationManager>.Instance)
		{
			LocaliseTag();
		}
	}

	[AdvancedInspector.Inspect]
	public void SetText()
	{
		TextMeshProUGUI text_face = GetComponent<TextMeshProUGUI>();
		text_face.text = _Tag.Localise();
	}

	#endregion
}
