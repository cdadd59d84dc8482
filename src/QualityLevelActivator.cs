using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps its object active only from a minimum quality level; OnUpdateQualityLevel re-applies them
/// all.
/// </summary>
public class QualityLevelActivator : MonoBehaviour
{
	public int minimumQualityLevel;

	private static readonly List<QualityLevelActivator> activators = new List<QualityLevelActivator>();

	void Awake()
	{
		activators.Add(this);
		Apply();
	}

	void OnDestroy()
	{
		activators.Remove(this);
	}

	void Apply()
	{
		gameObject.SetActive(QualitySettings.GetQualityLevel() >= minimumQualityLevel);
	}

	public static void OnUpdateQualityLevel()
	{
		foreach (QualityLevelActivator activator in activators)
			activator.Apply();
	}
}
