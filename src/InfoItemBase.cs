/*
 * Base component that gives every info panel item a lifetime value.
 */
using UnityEngine;
using TMPro;

public class InfoItemBase : MonoBehaviour
{
	public float LifeTime;
}
