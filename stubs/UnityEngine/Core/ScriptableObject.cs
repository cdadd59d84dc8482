// Stand-in for UnityEngine.ScriptableObject and TextAsset (engine not available here): plain data assets.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			Awaken(so);
			return so;
		}
		internal static void Awaken(ScriptableObject so)
		{
			Reflect.CallByName(so, "Awake");
			Reflect.CallByName(so, "OnEnable");
		}
	}

	public class TextAsset : Object
	{
		readonly string content;
		public TextAsset() : this("") { }
		public TextAsset(string text) { content = text ?? ""; }
		public string text => content;
		public override string ToString() => content;
	}
}
