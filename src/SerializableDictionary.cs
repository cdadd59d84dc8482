using System;
using System.Collections.Generic;

/// <summary>
/// A dictionary that can be stored as a serialized field.
/// </summary>
[Serializable]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
