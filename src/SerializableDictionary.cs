using System;
using System.Collections.Generic;

// A dictionary that can be stored as a serialized field.
[Serializable]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
