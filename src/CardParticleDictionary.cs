/*
 * Serializable dictionary from effect names to CardParticleItem entries.
 */
using System;

[Serializable] public class CardParticleDictionary : AdvancedInspector.UDictionary<string, CardParticleItem> { }
