/*
 * Stores a reference to another ConfigResource in JSON as only its id string, and resolves that id
 * back to a live resource on read.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ConfigResourceConverter : JsonConverter
{
	public ConfigResourceConverter()
	{
	}

	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return true; } }

	public override bool CanConvert (Type objectType)
	{
		return typeof(ConfigResource).IsAssignableFrom (objectType);
	}

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		// Resolution order: keep existingValue if its id already matches, otherwise look the id up
		// in ConfigResourceManager, otherwise leave existingValue unchanged. An empty or
		// non-string token gives null.
		string id = reader.Value as string;
		if (!string.IsNullOrEmpty(id))
		{
			var configResourceManager = SingletonConfig<ConfigResourceManager>.Instance;
			if (existingValue != null && (existingValue as ConfigResource) != null && (existingValue as ConfigResource).Id == id) 
			{
				return existingValue;
			}					
			if (configResourceManager.GetResource<ConfigResource>(id) != null)
			{
				return configResourceManager.GetResource<ConfigResource>(id);
			}
			return existingValue;
		}
		return null;
	}

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		try {
			// A null reference is written as an empty string, which reads back as null.
			JToken t = JToken.FromObject(value == null ? string.Empty : (value as ConfigResource).Id);
			t.WriteTo(writer);
		}
		catch {
			// The JSON path of the failing value is logged before the exception is rethrown.
			Debug.Log (writer.Path);
			throw;
		}
	}
}
