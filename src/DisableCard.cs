/*
 * Empty card effect type that DestroyCard and HideCard derive from.
 */
using UnityEngine;

public class DisableCard : CardEffectBase
{

}
