/*
 * Serializable concrete form of the configuration resource reference for Card.
 */
using System;

[Serializable]
public class RuntimeCardReference : RuntimeConfigResourceReference<Card> {}
