// Stand-in for Unity's asset database (engine not available here): JSON prefab and asset files under the content folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine.StandIn
{
	internal static class Prefabs
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		internal static void Clear() => cache.Clear();

		static string Normalize(string path)
		{
			path = path.Replace('\\', '/').Trim().Trim('/');
			return path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 5) : path;
		}

		internal static Object Load(string path, Type artType)
		{
			var found = Load(path);
			// Unity returns null for a path with no asset, but here a miss on a concrete engine
			// type yields a new blank object, cached under that path. GameObject, Component,
			// TextAsset and ScriptableObject types are left out of this.
			if (found != null || artType == null || artType.IsAbstract || artType.Assembly != typeof(Object).Assembly
				|| typeof(GameObject).IsAssignableFrom(artType) || typeof(Component).IsAssignableFrom(artType) || typeof(TextAsset).IsAssignableFrom(artType) || typeof(ScriptableObject).IsAssignableFrom(artType))
				return found;
			var blank = (Object)Cloner.New(artType);
			blank.name = System.IO.Path.GetFileName(path);
			return cache[Normalize(path)] = blank;
		}

		internal static Object Load(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;
			path = Normalize(path);
			if (cache.TryGetValue(path, out var hit) && Object.Alive(hit))
				return hit;
			string root = Engine.Settings.ContentPath, file = Path.Combine(root, path + ".json");
			Object result = null;
			// A .json file is always parsed as prefab or asset data here, so it never loads as a
			// TextAsset, while Unity loads a .json file under Resources as a TextAsset.
			if (File.Exists(file))
			{
				try
				{
					result = FromJson(JObject.Parse(File.ReadAllText(file)), path);
				}
				catch (Exception e)
				{
					Debug.LogError("Content '" + path + "' could not be read: " + e.Message);
					cache.Remove(path);
					return null;
				}
			}
			else
			{
				var dir = Path.GetDirectoryName(Path.Combine(root, path));
				if (Directory.Exists(dir))
					foreach (var f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
						if (!f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
						{
							result = new TextAsset(File.ReadAllText(f)) { name = Path.GetFileName(path) };
							break;
						}
			}
			if (result != null)
				cache[path] = result;
			return result;
		}

		internal static IEnumerable<string> List(string folder)
		{
			var dir = Path.Combine(Engine.Settings.ContentPath, Normalize(folder));
			if (!Directory.Exists(dir))
				yield break;
			foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
			{
				var rel = Path.GetRelativePath(Engine.Settings.ContentPath, f).Replace('\\', '/');
				int dot = rel.LastIndexOf('.');
				yield return dot > rel.LastIndexOf('/') ? rel.Substring(0, dot) : rel;
			}
		}

		static Object FromJson(JObject j, string path)
		{
			string name = (string)j["name"] ?? Path.GetFileName(path);
			if (j["components"] == null && j["type"] != null)
			{
				var t = ResolveType((string)j["type"]);
				var asset = (Object)Cloner.New(t);
				asset.name = name;
				cache[path] = asset;
				if (j["fields"] is JObject fo)
					SetFields(asset, fo, null);
				(asset as ISerializationCallbackReceiver)?.OnAfterDeserialize();
				if (asset is ScriptableObject so)
					ScriptableObject.Awaken(so);
				return asset;
			}
			var pending = new List<KeyValuePair<Component, JObject>>();
			var go = Build(j, name, pending);
			cache[path] = go;
			foreach (var p in pending)
			{
				SetFields(p.Key, p.Value, go);
				(p.Key as ISerializationCallbackReceiver)?.OnAfterDeserialize();
			}
			return go;
		}

		static GameObject Build(JObject j, string name, List<KeyValuePair<Component, JObject>> pending)
		{
			var go = new GameObject((string)j["name"] ?? name, (bool?)j["rect"] ?? false, true);
			go.activeSelfValue = (bool?)j["active"] ?? true;
			if (j["tag"] != null)
				go.tag = (string)j["tag"];
			if (j["layer"] != null)
				go.layer = (int)j["layer"];
			if (j["components"] is JArray comps)
				foreach (JObject c in comps)
				{
					var t = ResolveType((string)c["type"]);
					var comp = go.AddComponent(t);
					if (comp == null)
						continue;
					if (comp is Behaviour b && c["enabled"] != null)
						b.enabled = (bool)c["enabled"];
					if (c["fields"] is JObject f)
						pending.Add(new KeyValuePair<Component, JObject>(comp, f));
				}
			if (j["children"] is JArray kids)
				foreach (JObject k in kids)
				{
					var child = Build(k, "child", pending);
					child.tr.parentTr = go.tr;
					go.tr.children.Add(child.tr);
				}
			return go;
		}

		internal static Type ResolveType(string name)
		{
			if (types.TryGetValue(name, out var t))
				return t;
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
				if ((t = a.GetType(name)) != null)
					return types[name] = t;
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] all;
				try
				{
					all = a.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					all = Array.FindAll(e.Types, x => x != null);
				}
				foreach (var x in all)
					if (x.Name == name && typeof(Object).IsAssignableFrom(x))
						return types[name] = x;
			}
			throw new InvalidOperationException("Unknown type '" + name + "' in content");
		}

		static void SetFields(object target, JObject fields, GameObject root)
		{
			var type = target.GetType();
			foreach (var p in fields.Properties())
			{
				FieldInfo f = null;
				for (var t = type; t != null && f == null; t = t.BaseType)
					f = t.GetField(p.Name, Flags | BindingFlags.DeclaredOnly);
				if (f != null)
				{
					f.SetValue(target, Convert(p.Value, f.FieldType, root));
					continue;
				}
				var prop = type.GetProperty(p.Name, Flags);
				if (prop != null && prop.CanWrite)
					prop.SetValue(target, Convert(p.Value, prop.PropertyType, root));
				else
					Debug.LogWarning("Content: " + type.Name + " has no field '" + p.Name + "'");
			}
		}

		static object Pick(Object o, Type want)
		{
			if (o == null || want.IsInstanceOfType(o))
				return o;
			var go = o as GameObject ?? (o as Component)?.owner;
			if (go == null)
				return null;
			if (want == typeof(GameObject))
				return go;
			foreach (var c in go.components)
				if (want.IsInstanceOfType(c))
					return c;
			return null;
		}

		static object Convert(JToken tok, Type type, GameObject root)
		{
			if (tok == null || tok.Type == JTokenType.Null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (tok is JObject jo && (jo["$ref"] != null || jo["$child"] != null))
			{
				Object target = root;
				if (jo["$ref"] != null)
					target = Load((string)jo["$ref"]);
				string child = (string)jo["$child"];
				if (!string.IsNullOrEmpty(child) && child != "." && target != null)
				{
					var go = target as GameObject ?? (target as Component)?.owner;
					target = go?.tr.Find(child)?.owner;
				}
				if (target == null)
					Debug.LogWarning("Content: reference " + jo.ToString(Newtonsoft.Json.Formatting.None) + " not found");
				return Pick(target, type);
			}
			if (type.IsArray && tok is JArray arr)
			{
				var et = type.GetElementType();
				var a = Array.CreateInstance(et, arr.Count);
				for (int i = 0; i < arr.Count; i++)
					a.SetValue(Convert(arr[i], et, root), i);
				return a;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && tok is JArray items)
			{
				var et = type.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(type);
				foreach (var e in items)
					list.Add(Convert(e, et, root));
				return list;
			}
			if (tok is JObject obj && !type.IsValueType && !typeof(Object).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type) && type != typeof(object))
			{
				var t = obj["$type"] != null ? ResolvePlain((string)obj["$type"]) : type;
				var inst = Cloner.New(t);
				obj.Remove("$type");
				SetFields(inst, obj, root);
				(inst as ISerializationCallbackReceiver)?.OnAfterDeserialize();
				return inst;
			}
			return tok.ToObject(type);
		}

		static Type ResolvePlain(string name)
		{
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
				if (a.GetType(name) is Type t)
					return t;
			throw new InvalidOperationException("Unknown type '" + name + "' in content");
		}
	}
}
