// Stand-in for the game's server (not available here): what the server knows of the content folder —
// the starting profile, its own rules, and every ConfigResource component of the JSON prefabs by configId.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class Content
	{
		readonly Dictionary<string, JObject> byId = new Dictionary<string, JObject>();
		readonly Dictionary<string, string> idByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, List<JObject>> siblingsById = new Dictionary<string, List<JObject>>();

		public JObject NewPlayer { get; }
		public JObject Rules { get; }

		readonly string root;

		public Content(string contentPath, Action<string> log)
		{
			root = contentPath;
			NewPlayer = JObject.Parse(File.ReadAllText(Path.Combine(contentPath, "server", "new-player.json")));
			string rules = Path.Combine(contentPath, "server", "rules.json");
			Rules = File.Exists(rules) ? JObject.Parse(File.ReadAllText(rules)) : new JObject();
			foreach (string file in Directory.GetFiles(contentPath, "*.json", SearchOption.AllDirectories))
			{
				string rel = Path.GetRelativePath(contentPath, file).Replace('\\', '/');
				if (rel.StartsWith("server/"))
					continue;
				try
				{
					Index(JToken.Parse(File.ReadAllText(file)) as JObject, rel.Substring(0, rel.Length - 5));
				}
				catch (Exception e)
				{
					log?.Invoke("[GameServer] content " + rel + " skipped: " + e.Message);
				}
			}
		}

		// A prefab: components (type, fields) and children; a plain asset: type and fields.
		void Index(JObject go, string path)
		{
			if (go == null)
				return;
			if (go["components"] is JArray comps)
			{
				List<JObject> siblings = comps.OfType<JObject>().Select(c => (JObject)((c["fields"] as JObject)?.DeepClone() ?? new JObject())).ToList();
				for (int i = 0; i < siblings.Count; i++)
					siblings[i]["$type"] = (string)comps[i]["type"];
				foreach (JToken c in comps)
				{
					Add(c as JObject, path);
					string id = IdOf((c as JObject)?["fields"]?["configId"]);
					if (id != null)
						siblingsById[id] = siblings;
				}
			}
			else if (go["type"] != null)
			{
				Add(go, path);
			}
			if (go["children"] is JArray kids)
			{
				foreach (JToken k in kids)
					Index(k as JObject, null);
			}
		}

		void Add(JObject component, string path)
		{
			JObject fields = component?["fields"] as JObject;
			string id = fields == null ? null : IdOf(fields["configId"]);
			if (id == null)
				return;
			JObject entry = (JObject)fields.DeepClone();
			entry["$type"] = (string)component["type"];
			byId[id] = entry;
			if (path != null && !idByPath.ContainsKey(path))
				idByPath[path] = id;
		}

		internal static string IdOf(JToken configId)
		{
			if (configId is JObject o)
				configId = o["value"] ?? o["Value"];
			return configId != null && configId.Type == JTokenType.String ? (string)configId : null;
		}

		// The asset bundles the client downloads: the bundles ContentDownloader's config lists that are not local, each
		// a zip of the content folder of its name.
		readonly Dictionary<string, byte[]> bundles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

		public byte[] Bundle(string name)
		{
			lock (bundles)
			{
				if (bundles.Count == 0)
				{
					JObject config = Fields("boot/ContentDownloader", "ContentDownloader");
					List<string> local = config["localBundles"]?.ToObject<List<string>>() ?? new List<string>();
					foreach (string bundle in config["bundles"]?.ToObject<List<string>>() ?? new List<string>())
					{
						if (!local.Contains(bundle) && Directory.Exists(Path.Combine(root, bundle)))
							bundles[bundle] = Zip(Path.Combine(root, bundle));
					}
				}
				return name != null && bundles.TryGetValue(name, out byte[] bytes) ? bytes : null;
			}
		}

		// bundle_sizes.json: each bundle's size in bytes.
		public JObject BundleSizes()
		{
			Bundle(null);
			return new JObject(bundles.Select(b => new JProperty(b.Key, (long)b.Value.Length)));
		}

		static byte[] Zip(string folder)
		{
			using MemoryStream memory = new MemoryStream();
			using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
			{
				foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
				{
					using Stream entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/')).Open();
					using FileStream input = File.OpenRead(file);
					input.CopyTo(entry);
				}
			}
			return memory.ToArray();
		}

		// The fields of the ConfigResource with this id, or null.
		public JObject Find(string id)
		{
			return id != null && byId.TryGetValue(id, out JObject entry) ? entry : null;
		}

		// Every ConfigResource of this component type.
		public List<JObject> AllOfType(string type) => byId.Values.Where(e => (string)e["$type"] == type).ToList();

		// The components (fields and "$type") of the object carrying the ConfigResource with this id.
		public List<JObject> Siblings(string id) => id != null && siblingsById.TryGetValue(id, out List<JObject> list) ? list : new List<JObject>();

		// The fields of the first component of this type in the prefab at path (also configs without a configId,
		// such as session/Player), or an empty object.
		public JObject Fields(string path, string type)
		{
			string file = Path.Combine(root, path + ".json");
			JObject go = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
			return (go["components"] as JArray)?.OfType<JObject>().FirstOrDefault(c => (string)c["type"] == type)?["fields"] as JObject ?? new JObject();
		}

		// The first ConfigResource of this component type, or null.
		public JObject FindOfType(string type)
		{
			foreach (JObject entry in byId.Values)
			{
				if ((string)entry["$type"] == type)
					return entry;
			}
			return null;
		}

		// The id a reference names: a plain id, {"$ref": prefab path}, or an object holding "id"/"configId".
		public string RefId(JToken reference)
		{
			if (reference == null || reference.Type == JTokenType.Null)
				return null;
			if (reference.Type == JTokenType.String)
				return (string)reference;
			if (reference is JObject o)
			{
				if (o["$ref"] != null)
				{
					string path = ((string)o["$ref"]).Replace('\\', '/').Trim('/');
					if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
						path = path.Substring(0, path.Length - 5);
					return idByPath.TryGetValue(path, out string id) ? id : null;
				}
				return (string)o["id"] ?? IdOf(o["configId"]);
			}
			return null;
		}

		public List<string> RefIds(JToken references)
		{
			List<string> ids = new List<string>();
			if (references is JArray a)
			{
				foreach (JToken r in a)
				{
					string id = RefId(r);
					if (id != null)
						ids.Add(id);
				}
			}
			return ids;
		}

		// An enum value written by name or by position.
		public static string EnumName(JToken value, params string[] names)
		{
			if (value == null || value.Type == JTokenType.Null)
				return names[0];
			if (value.Type == JTokenType.Integer)
			{
				int i = (int)value;
				return i >= 0 && i < names.Length ? names[i] : null;
			}
			return (string)value;
		}

		public int Rule(string name, int fallback)
		{
			JToken value = Rules.SelectToken(name);
			return value != null && value.Type == JTokenType.Integer ? (int)value : fallback;
		}
	}
}
