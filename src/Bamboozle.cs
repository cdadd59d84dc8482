/*
 * An accuracy modifier with no behaviour of its own.
 */
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class Bamboozle : AccuracyModifier
{
}
