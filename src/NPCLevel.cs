/*
 * Stores an NPC's level and reward level as settable properties.
 */
using UnityEngine;

public class NPCLevel : MonoBehaviour {
	public int Level {get;set;}
	public int RewardLevel {get;set;}
}
