using UnityEngine;
using UnityEngine.SceneManagement;

namespace AssetBundles
{
	/// <summary>
	/// Loading of a scene held in a bundle: the scene is loaded by name.
	/// </summary>
	public class AssetBundleLoadLevelOperation : AssetBundleLoadOperation
	{
		AsyncOperation request;

		public AssetBundleLoadLevelOperation(string levelName, bool isAdditive)
		{
			request = SceneManager.LoadSceneAsync(levelName, isAdditive ? LoadSceneMode.Additive : LoadSceneMode.Single);
		}

		public override bool Update()
		{
			return !IsDone();
		}

		public override bool IsDone()
		{
			return request == null || request.isDone;
		}

		public override bool CompletedSuccessfully()
		{
			return request != null && request.isDone;
		}
	}
}
