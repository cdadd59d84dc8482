/*
 * Keeps a list of objects, each paired with a predicate, and on each Update call activates or
 * deactivates every object to match. Plain entries are switched with SetActive. Entries that allow
 * hiding go through their UIShowHide component: the object is reactivated before Show, and
 * deactivated only once the hide has reached Hidden. Add replaces the predicate of an object that
 * is already registered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActivationController
{
	private class ActivationData
	{
		public GameObject activationObject;
		public Func<bool> activationFunc;
		public bool allowHiding;

		public ActivationData(GameObject go, Func<bool> f, bool allow_hiding)
		{
			activationObject = go;
			activationFunc = f;
			allowHiding = allow_hiding;
		}
	}

	private List<ActivationData> activation = new List<ActivationData>();

	/// <summary>
	/// Registers a function to control the activation of an object.
	/// </summary>
	public void Add(GameObject g, Func<bool> f, bool allow_hiding = false)
	{
		// Matching is by object reference, so registering the same object again updates its entry
		// instead of adding a second one.
		bool replaced_existing = false;
		// See if we need to update an existing entry
		for (int i = 0; i < activation.Count; ++i)
		{
			if (activation[i].activationObject == g)
			{
				activation[i].activationFunc = f;
				activation[i].allowHiding = allow_hiding;
				replaced_existing = true;
			}
		}

		// Insert a new entry
		if (!replaced_existing)
		{
			activation.Add(new ActivationData(g, f, allow_hiding));
		}

		if (allow_hiding)
		{
			// The component's InitialState is set from the predicate right away, so it starts in
			// the state the predicate currently gives.
			UIShowHide show_hide = g.GetComponent<UIShowHide>();
			if (show_hide)
			{
				show_hide.InitialState = f() ? UIShowHide.EState.Showing : UIShowHide.EState.Hidden;
			}
		}
	}

	/// <summary>
	/// Call this in MonoBehaviour.Update()
	/// </summary>
	public void Update()
	{
		for (int i = 0; i < activation.Count; ++i)
		{
			ActivationData activation_func = activation[i];
			GameObject go = activation_func.activationObject;
			// Destroyed objects are skipped but stay in the list.
			if (go == null)
			{
				continue;
			}
			if (activation_func.activationFunc())
			{
				// An entry that allows hiding but has no UIShowHide is never toggled.
				if (activation_func.allowHiding)
				{
					UIShowHide show_hide = go.GetComponent<UIShowHide>();
					if (show_hide)
					{
						if (!go.activeSelf)
						{
							go.SetActive(true);
						}
						if (show_hide.GetState() == UIShowHide.EState.Hidden)
						{
							show_hide.Show();
						}
					}
				}
				else
				{
					go.SetActive(true);
				}
			}
			else
			{
				if (activation_func.allowHiding)
				{
					UIShowHide show_hide = go.GetComponent<UIShowHide>();
					if (show_hide)
					{
						if (show_hide.GetState() == UIShowHide.EState.Showing)
						{
							show_hide.Hide();
						}
						else if (show_hide.GetState() == UIShowHide.EState.Hidden && go.activeSelf)
						{
							go.SetActive(false);
						}
					}
				}
				else
				{
					go.SetActive(false);
				}
			}
		}
	}
}
