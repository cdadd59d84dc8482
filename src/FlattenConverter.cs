/*
 * Lets a wrapper type From appear in JSON as only the value of one of its fields, named by field.
 * Reading parses an array or object into To, creates a new From, and sets that field. Writing
 * serializes only the field. Both directions use any JsonConverter attribute on the field, through
 * JsonHelpers.GetSerializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class FlattenConverter<From, To> : JsonConverter where From : new()
{
	private string field;

	public FlattenConverter(string f)
	{
		this.field = f;
	}

	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return true; } }

	public override bool CanConvert (Type objectType)
	{
		// Accepts any type, so which members use it depends only on where it is attached.
		return true;
	}

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		To value;
		JsonSerializer fieldSerializer = JsonHelpers.GetSerializer (typeof(From).GetField (this.field));
		// Only array and object tokens are handled. JObject.Load throws on a primitive token.
		if (reader.TokenType == JsonToken.StartArray) {
			value = JArray.Load (reader).ToObject<To>(fieldSerializer);
		}
		else {
			value = JObject.Load (reader).ToObject<To>(fieldSerializer);
		}
		From result = Activator.CreateInstance<From> ();
		typeof(From).GetField (this.field).SetValue (result, value);
		return result;
	}

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		JsonSerializer fieldSerializer = JsonHelpers.GetSerializer (typeof(From).GetField (this.field));
		fieldSerializer.Serialize (writer, typeof(From).GetField (this.field).GetValue (value));
	}
}
