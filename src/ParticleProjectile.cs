using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Particle effects a weapon carries as a projectile; Equip starts the first, active until shut
/// down.
/// </summary>
public class ParticleProjectile : MonoBehaviour
{
	/// <summary>
	/// A particle prefab the projectile shows, with the sounds played on impact.
	/// </summary>
	[Serializable]
	public class Effect
	{
		public GameObject Prefab;
		public List<AudioClip> ImpactSoundEffects = new List<AudioClip>();
	}

	public Effect[] Effects = new Effect[0];
	public bool AutoCharge;

	private List<GameObject> Instances = new List<GameObject>();

	public bool IsActive()
	{
		Instances.RemoveAll(x => x == null);
		return Instances.Count > 0;
	}

	public void Equip()
	{
		if (!IsActive() && Effects.Length > 0 && Effects[0].Prefab)
		{
			GameObject inst = Instantiate(Effects[0].Prefab);
			inst.transform.SetParent(transform, false);
			Instances.Add(inst);
		}
	}

	public void ShutdownParticles()
	{
		foreach (GameObject inst in Instances)
		{
			CardButtonMovement.ShutdownEffect(inst);
		}
		Instances.Clear();
	}
}
