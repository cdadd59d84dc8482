/*
 * Empty component with no fields or behaviour of its own.
 */
using UnityEngine;
using AdvancedInspector;

public class APPAnimatorOverride : MonoBehaviour
{
}
