/*
 * Empty component that adds no fields or behaviour of its own.
 */
using UnityEngine;

[AddComponentMenu("Card/PreventTraitCharging")]
public class PreventTraitCharging : MonoBehaviour
{

}
