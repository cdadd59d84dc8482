using System.Collections;
using UnityEngine;

/// <summary>
/// A reference to an asset that is loaded from its bundle only when needed (see OnDemandReference).
/// </summary>
public interface IOnDemandReference
{
	string GUID { get; }
	bool IsNull { get; }
	bool IsLoaded { get; }
	bool Finished { get; }
	IEnumerator Load(MonoBehaviour parent);
	void Unload(bool destroy = true);
}
