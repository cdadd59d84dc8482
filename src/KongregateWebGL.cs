/*
 * Holds a list of item entries, each an id paired with a price stored as text.
 */
using UnityEngine;
using System.Collections.Generic;


public class ItemsData{
	public string itemId;
	public string price;
}

public class KongregateWebGL : MonoBehaviour {	

	public List<ItemsData> itemsData = new List<ItemsData>();
	string currentItem;
}
