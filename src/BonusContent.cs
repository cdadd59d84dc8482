/*
 * Bonus rewards tied to a store item that stay alive only while the shop reports time left for
 * that item. On Start, RewardFactory builds the reward components on this game object. Each Update
 * asks the shop for the target's minimum seconds left and destroys this component at zero.
 * OnDestroy then removes every component that was created.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

public class BonusContent : ConfigResource, ISerializationCallbackReceiver
{
	[SerializeField]
	private RuntimeStoreItemReference target;
	[SerializeField]
	[JsonProperty("target")]
	[HideInInspector]
	private string targetId;
	[SerializeField]
	[JsonProperty]
	private List<RewardFactory.Item> items;
	[SerializeField]
	[JsonProperty]
	private int extraAmountPercentage;
	[SerializeField]
	[JsonProperty]
	private bool vip;
	[SerializeField]
	[JsonProperty]
	private VIP.Level vipLevel;
	[SerializeField]
	[JsonProperty]
	private string bannerString;
	[SerializeField]
	[JsonProperty]
	private float priority;
	/// <summary>
	/// Initialised empty so that OnDestroy has nothing to loop over if Start never ran.
	/// </summary>
	private List<MonoBehaviour> createdComponents = new List<MonoBehaviour>();

	public int ExtraAmountPercentage
	{
		get
		{
			return extraAmountPercentage;
		}
	}

	public string BannerString
	{
		get
		{
			return bannerString;
		}
	}

	public float Priority
	{
		get
		{
			return priority;
		}
	}

	public override bool ExcludeFromConfigResourceManager
	{
		get
		{
			return true;
		}
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnAfterDeserialize()
	{
	}

	public override void OnBeforeExportConfig()
	{
	}

	private void Start()
	{
		createdComponents = RewardFactory.Create(items, base.gameObject);
	}

	private void Update()
	{
		// Looked up by targetId, the serialized id, rather than by the target reference.
		if (SingletonConfig<Shop>.Instance.GetBonusContentMinSecondsLeft(targetId) == 0)
		{
			UnityEngine.Object.Destroy(this);
		}
	}

	private void OnDestroy()
	{
		foreach (MonoBehaviour createdComponent in createdComponents)
		{
			UnityEngine.Object.Destroy(createdComponent);
		}
	}
}
