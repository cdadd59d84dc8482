/*
 * A JSON converter that writes a ConfigId as its bare string value and reads a string token back
 * into a new ConfigId. This keeps ids as plain strings in config JSON.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ConfigIdConverter : JsonConverter
{
	public ConfigIdConverter()
	{
	}

	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return true; } }

	public override bool CanConvert (Type objectType)
	{
		return typeof(ConfigId).IsAssignableFrom (objectType);
	}

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		// A token that is not a string produces a ConfigId whose value is null.
		return new ConfigId (reader.Value as string);
	}

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		JToken t = JToken.FromObject(value == null ? null : (value as ConfigId).Value);
		t.WriteTo(writer);
	}
}
