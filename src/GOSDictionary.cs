/*
 * Concrete serializable dictionary from GameObject to string, because Unity cannot serialize open
 * generic types directly.
 */
using UnityEngine;

[System.Serializable]
public class GOSDictionary : AdvancedInspector.UDictionary<GameObject, string> {}
