/*
 * Serializable concrete runtime reference to a GameObject, adding no members.
 */
using UnityEngine;
using System;

[Serializable]
public class RuntimeGameObjectReference : RuntimeReference<GameObject>
{
}
