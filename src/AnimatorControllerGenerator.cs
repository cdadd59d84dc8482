/*
 * Component holding an override controller and a destination controller, with no behaviour.
 */
using UnityEngine;

public class AnimatorControllerGenerator : MonoBehaviour
{
    public AnimatorOverrideController Source;
    public RuntimeAnimatorController Destination;
}
