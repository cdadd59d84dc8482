using System;

/// <summary>
/// Serializable inspector field holding a reference that is assigned at run time (not written to
/// JSON).
/// </summary>
[Serializable]
public class RuntimeReference<T> where T : UnityEngine.Object
{
	T reference;

	public T Reference
	{
		get { return reference; }
		set { reference = value; }
	}
}
