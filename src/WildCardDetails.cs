using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pop-up with one wildcard and its description. Whoever opens it sets onClose, which Close (the
/// back key) runs.
/// </summary>
public class WildCardDetails : MonoBehaviour, IBackButtonClosable
{
	public WildcardButton wildcardButton;
	public TextMeshProUGUI description;
	public Button tapToContinue;
	public Action onClose;

	private Wildcard card;

	public Wildcard Card
	{
		get { return card; }
		set
		{
			card = value;
			wildcardButton.Card = value;
			description.text = value.description.Localise();
		}
	}

	public void Close()
	{
		if (onClose != null)
		{
			onClose();
		}
	}
}
