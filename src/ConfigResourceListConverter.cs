/*
 * Reads and writes lists of ConfigResource references as JSON arrays of id strings.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;

public class ConfigResourceListConverter : JsonConverter
{
	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return true; } }

	public override bool CanConvert (Type objectType)
	{
		return typeof(IList).IsAssignableFrom (objectType);
	}

	public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		List<string> ids = JToken.Load (reader).ToObject<List<string>>(serializer);
		IList list = existingValue as IList;
		// Items already in the current list are reused by id before ConfigResourceManager is
		// asked, so objects present before the read are kept.
		List<ConfigResource> existingList = new List<ConfigResource> ();
		if (list != null) {
			foreach (object item in list) {
				existingList.Add (item as ConfigResource);
			}
		}
		// A fresh list of the target type is built, so objectType needs a parameterless
		// constructor.
		IList returnList = Activator.CreateInstance (objectType) as IList;
		var configResourceManager = SingletonConfig<ConfigResourceManager>.Instance;
		foreach(string id in ids)
		{
			if (string.IsNullOrEmpty(id)) {
				// A null or empty id keeps its position as a null entry. For example, ["a","","b"]
				// reads back as three items with a null in the middle.
				returnList.Add (null);
				continue;
			}
			ConfigResource crFOUND = existingList.Find (x => x!=null?x.Id == id:false);
			if (crFOUND != null) {
				returnList.Add (crFOUND);
				continue;
			}
			returnList.Add (configResourceManager.GetResource<ConfigResource>(id));
		}
		return returnList;
	}

	public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
	{
		// A separate serializer with ConfigResourceConverter writes each item as its id string.
		JsonSerializer otherSerializer = new JsonSerializer();
		otherSerializer.Converters.Add (new ConfigResourceConverter ());
		otherSerializer.Serialize (writer, value);
	}
}
