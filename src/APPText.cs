/*
 * Replaces the label's text with the localised string for its tag, on Awake outside the editor and
 * whenever Tag is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class APPText : Text
{
	public string _Tag;
	public void LocaliseTag()
	{
		LocalisationManager lm = LocalisationManager.Instance;
		if (lm)
		{
			text = lm.GetLocalisedText(_Tag);
		}
	}

	public string Tag
	{
		get { return _Tag; }
		set
		{
			_Tag = value;
			LocaliseTag();
		}
	}

	protected override void Awake() {
		if (!Application.isEditor)
		{
			text = _Tag.Localise();
		}
	}
}
