/*
 * Builds a JsonSerializer for a single field that applies the converter named by the field's
 * JsonConverter attribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

public static class JsonHelpers
{
	public static JsonSerializer GetSerializer(FieldInfo field)
	{
		JsonSerializer serializer = new JsonSerializer ();
		object[] attributes = field.GetCustomAttributes (typeof(JsonConverterAttribute), true);
		if (attributes.Length > 0) {
			// Only the first JsonConverter attribute on the field is used.
			JsonConverterAttribute converterAttribute = attributes[0] as JsonConverterAttribute;
			List<Type> parameterTypes = new List<Type> ();
			if (converterAttribute.ConverterParameters != null) {
				foreach (object parameter in converterAttribute.ConverterParameters) {
					Debug.Log (parameter.GetType ());
					parameterTypes.Add (parameter.GetType ());
				}
			}
			// The constructor is chosen from the runtime types of the attribute's parameters. For
			// example, one string parameter selects a constructor that takes a single string, as
			// FlattenConverter has.
			ConstructorInfo constructor = converterAttribute.ConverterType.GetConstructor (parameterTypes.ToArray ());
			serializer.Converters.Add (constructor.Invoke (converterAttribute.ConverterParameters) as JsonConverter);
		}
		return serializer;
	}
}
