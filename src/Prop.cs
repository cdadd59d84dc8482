/*
 * Serializable description of a prop. It holds a prefab and a sound effect, each as both an
 * on-demand reference and a direct asset, with separate perk versions, plus attachment and enable
 * options shown in the AdvancedInspector. Spawned instances and their flags live in two runtime
 * lists, which DestroyInstances empties. The file also declares string-keyed dictionaries for
 * props and custom events, and EventRouteItem, which maps one event name to another after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;

[Serializable]
[AdvancedInspector.AdvancedInspector]
public class Prop {

    public struct InstanceFlagSet
    {
        public bool Miss;
        public bool Blocked;
    }

    // Generating Prefabs each time a prop is used
    [Inspect]
	[Expandable]
    [Background("ValidateOnDemandProp")]
    public OnDemandGameObject onDemandPropPrefab;
    [Inspect]
	[Expandable]
	public GameObject PropPrefab;

    [Inspect]
    [Background("ValidateOnDemandSoundEffect")]
    public OnDemandAudioClip onDemandSoundEffect;
    [Inspect]
	[Expandable]
    public AudioClip SoundEffect;

    /// <summary>
    /// Background colour callbacks named by the Background attributes. Each one asks its on-demand
    /// reference for an inspector colour, so it needs that field to be non-null.
    /// </summary>
    Color ValidateOnDemandProp()
    {
        return onDemandPropPrefab.GetInspectorColor();
    }

    Color ValidateOnDemandSoundEffect()
    {
        return onDemandSoundEffect.GetInspectorColor();
    }

    // Generating Prefabs each time a prop is used
    [Inspect]
    [Background("ValidateOnDemandPerkProp")]
    public OnDemandGameObject onDemandPerkPropPrefab;
    [Inspect]
	[Expandable]
    public GameObject PerkPropPrefab;

    [Inspect]
    [Background("ValidateOnDemandPerkSound")]
    public OnDemandAudioClip onDemandPerkSoundEffect;
    [Inspect]
	[Expandable]
    public AudioClip PerkSoundEffect;

    Color ValidateOnDemandPerkProp()
    {
        return onDemandPerkPropPrefab.GetInspectorColor();
    }

    Color ValidateOnDemandPerkSound()
    {
        return onDemandPerkSoundEffect.GetInspectorColor();
    }

	[Inspect]
	public bool PlayBothSoundsWhenPerked = false;

    
    [Inspect]
    public AttachmentPoint AttachTo;
    [Inspect]
    public bool Party;
    [Inspect]
	[FormerlySerializedAs("AttachToEnemy")]
    public bool AttachToTarget = false;
    [Inspect]
    public bool ParentedToAttachment = false;
    [Inspect]
    public bool DestroyOnActionEnd = false;

    [Inspect]
    public EPropEnableOn EnableOn;

    /// <summary>
    /// These are properties, not serialized fields, so they are not saved with the prop and start
    /// null until assigned.
    /// </summary>
    public List<InstanceFlagSet> InstanceFlags { get; set; }
    public List<GameObject> PropInstances { get; set; }

    /// <summary>
    /// Destroys each spawned object and clears both lists. The lists are left empty rather than
    /// null, so they can be reused.
    /// </summary>
    public void DestroyInstances()
    {
        if (PropInstances != null)
        {
            foreach(var Instance in PropInstances)
            {
                UnityEngine.Object.Destroy(Instance);
            }
            PropInstances.Clear();
        }
        if (InstanceFlags != null)
        {
            InstanceFlags.Clear();
        }
    }

    // Driving Components
    public Prop_DrivenTransform[] DrivenComponents;

    /// <summary>
    /// Creates and resets all four on-demand references, so a new Prop has them all set for the
    /// inspector callbacks.
    /// </summary>
    public Prop()
    {
        onDemandPropPrefab = new OnDemandGameObject();
        onDemandPropPrefab.Reset();
        onDemandPerkPropPrefab = new OnDemandGameObject();
        onDemandPerkPropPrefab.Reset();
        onDemandSoundEffect = new OnDemandAudioClip();
        onDemandSoundEffect.Reset();
        onDemandPerkSoundEffect = new OnDemandAudioClip();
        onDemandPerkSoundEffect.Reset();
    }
}

[System.Serializable]
public class PropDictionary : AdvancedInspector.UDictionary<string, Prop> { }

[System.Serializable]
public class CustomEventDictionary : AdvancedInspector.UDictionary<string, string> {}

[Serializable]
[AdvancedInspector.AdvancedInspector]  
public class EventRouteItem  
{
    [Inspect] public string InEvent;
    [Inspect] public string OutEvent;
    [Inspect] public float Delay;
    [Inspect] public bool IgnoreInEvent;
    [Inspect] public bool OneOff;

    /// <summary>
    /// One-line summary. InEvent "Hit", OutEvent "Flash", Delay 2 with OneOff gives "Hit &gt; Flash
    /// (2s delay) One Off".
    /// </summary>
    public override string ToString()
    {
        string s = String.Format("{0} > {1} ({2}s delay)", InEvent, OutEvent, Delay);
        if (IgnoreInEvent)
        {
            s += " Ignore In Event";
        }
        if (OneOff)
        {
            s += " One Off";
        }
        return s;
    }

    /// <summary>
    /// True when the route maps an event to itself, ignores the incoming event and fires once. A
    /// name that is null on both sides also passes, because null is not equal to String.Empty.
    /// </summary>
    public bool IsDelay()
    {
        if (InEvent == OutEvent && InEvent != String.Empty && IgnoreInEvent && OneOff)
        {
            return true;
        }
        return false;
    }
}
