using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Put on objects with materials (not character models) that you don't want to get tinted.
/// </summary>
public class DontTintMaterials : MonoBehaviour
{
    /// <summary>
    /// Material slot indices to leave untinted.
    /// </summary>
    public List<int> dontTintMaterialsInSlots;
}
