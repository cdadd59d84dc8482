/*
 * Holds GameDataAsset children whose element type is chosen in the inspector and stored as an
 * assembly-qualified name. Until a type is set, the inspector shows only the type picker, filled
 * by GetTypes with every concrete GameDataAsset subclass in the loaded assemblies. Once a type is
 * set, the Children list is shown instead.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using System.Reflection;

[AdvancedInspector(false, true)]
public class GameDataContainerAsset : ScriptableObject, IDataChanged 
{
	[Inspect("HasSetType")]
	public List<GameDataAsset> Children;
	
	bool _IgnoreChanges;
	public event GenericEventHandler OnDataChanged;
	
	[SerializeField, HideInInspector]
	string AssemblyQualifiedName;
	
	public bool HasSetType()
	{
		return AssemblyQualifiedName != null && AssemblyQualifiedName != string.Empty;
	}

	void OnEnable()
	{
		if (Children == null)
			Children = new List<GameDataAsset>();
	}
	
	void OnDestroy()
	{
		Children.Clear();
	}
	
	public void DataChanged()
	{}
	
	public bool HasNotSetType()
	{
		return !HasSetType();
	}
	
	[Inspect("HasNotSetType")]
	[Restrict("GetTypes", Display = RestrictDisplay.Toolbox), Help(HelpType.Error, "You need to set the type of data you want to store in this container")]
	public Type DataType
	{
		// Resolves the stored name with Type.GetType on each access and returns null while no type
		// is set.
		get { if(!HasSetType()) return null; return Type.GetType(AssemblyQualifiedName); }
		set { AssemblyQualifiedName = value.AssemblyQualifiedName; }
	}
	
	IList GetTypes()
	{
		List<Type> types = new List<Type>();
		
		foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
		{
			foreach (Type t in a.GetTypes())
			{
				if (!t.IsAbstract && typeof(GameDataAsset).IsAssignableFrom(t))
					types.Add(t);
			}
		}
		
		return types;
	}
}
