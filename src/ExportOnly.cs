/*
 * Fields marked with ExportOnlyAttribute are skipped by any JSON settings that use
 * ExportOnlyContractResolver. They are left out both when writing and when populating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class ExportOnlyAttribute : Attribute
{
}

public class ExportOnlyContractResolver : DefaultContractResolver
{
	protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
	{
		JsonProperty property = base.CreateProperty (member, memberSerialization);
		// Only writable properties are checked, and the attribute is searched with inheritance. A
		// match turns off both serialization and deserialization.
		if (property != null && property.Writable) {
			IList<Attribute> attributes = property.AttributeProvider.GetAttributes (typeof(ExportOnlyAttribute), true);
			if (attributes != null && attributes.Count > 0) {
				property.ShouldSerialize = o => false;
				property.ShouldDeserialize = o => false;
			}
		}
		return property;
	}
}
