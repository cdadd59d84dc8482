using System.Collections;

namespace AssetBundles
{
	/// <summary>
	/// Base of the asset bundle operations: a coroutine-friendly enumerator that runs until IsDone.
	/// </summary>
	public abstract class AssetBundleLoadOperation : IEnumerator
	{
		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return !IsDone();
		}

		public void Reset()
		{
		}

		public abstract bool Update();

		public abstract bool IsDone();

		public virtual bool CompletedSuccessfully()
		{
			return IsDone();
		}
	}
}
