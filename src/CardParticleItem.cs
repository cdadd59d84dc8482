/*
 * One named card particle: its prefab, live instance, and drag visibility.
 */
using AdvancedInspector;
using System;
using UnityEngine;
[Serializable, AdvancedInspector]
public class CardParticleItem {
    [Inspect]
    public GameObject ParticlePrefab;

    public GameObject Instance;

    [Inspect]
    public bool CanShowWhileDragging;
}
