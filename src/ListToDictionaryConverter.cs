/*
 * Stores a List<V> in JSON as an object keyed by position and rebuilds the list from it.
 * ConfigResource values are written as ids in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ListToDictionaryConverter<K, V> : JsonConverter
{
	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return true; } }

	public override bool CanConvert (Type objectType)
	{
		return objectType == typeof(List<V>);
	}

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		JsonSerializer otherSerializer = new JsonSerializer ();
		otherSerializer.Converters.Add (new ConfigResourceConverter ());
		Dictionary<K, V> dictionary = JObject.Load (reader).ToObject<Dictionary<K, V>>(otherSerializer);
		List<V> result = new List<V> (dictionary.Keys.Count);
		List<K> keys = dictionary.Keys.ToList ();
		// Values come back in sorted key order, not in JSON order. With int keys, 0, 1, 2, 10 keep
		// numeric order, while string keys would place "10" before "2".
		keys.Sort ();
		foreach (K key in keys) {
			result.Add (dictionary[key]);
		}
		return result;
	}

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		Dictionary<K, V> dictionary = new Dictionary<K, V> ();
		List<V> list = value as List<V>;
		for (int i = 0; i < list.Count; i++) {
			// Each index is boxed and then cast to K, so writing works only when K is int.
			dictionary[(K)(object)i] = list[i];
		}
		JsonSerializer otherSerializer = new JsonSerializer ();
		otherSerializer.Converters.Add (new ConfigResourceConverter ());
		otherSerializer.Serialize (writer, dictionary);
	}
}
