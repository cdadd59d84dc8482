using UnityEngine;
using AdvancedInspector;

/// <summary>
/// One override controller source paired with a target runtime controller.
/// </summary>
[AdvancedInspector]
[System.Serializable]
public class OverrideEntry
{
	[Inspect]
	public AnimatorOverrideController Source;
	[Inspect]
	public RuntimeAnimatorController Destination;
}

//For runtime instantiation of animation overrides so that we can clone prefabs with their animator controllers at runtime
[AdvancedInspector(InspectDefaultItems = true)]
public class AnimatorTemplateInstantiator : MonoBehaviour
{
    [Expandable]
    public OverrideEntry[] Overrides;

    void Start()
    {
    }

    void Update()
    {

    }
}
