/*
 * Runs level transitions behind a persistent loading screen. LoadLevel and LoadLevels only queue
 * scene names, classify the load for analytics and show the UI; Update sees the queue and starts
 * the DoLoadLevels coroutine. DoLoadLevels switches to the "empty" scene, frees bundles and unused
 * assets, then either preloads or unloads the dungeon's on-demand references, depending on whether
 * "gff_hybrid_double_trouble" is queued. It then downloads bundle levels and loads each queued
 * level. The nested Progress class turns weighted stages into the bar that LateUpdate draws, and
 * LoadingState is the flag through which the coroutine hands control back to Update.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using AssetBundles;
using System.Collections;
using System.Collections.Generic;
using System;

public class AsyncLevelLoader : Singleton<AsyncLevelLoader>
{
	/// <summary>
	/// Set false in Awake and true in Start; nothing else in this class reads it.
	/// </summary>
	public bool Ready
	{
		get;
		set;
	}
	
	/// <summary>
	/// Real time at which the current load was first requested; 0 means unset. Hide passes it to
	/// analytics and resets it to 0.
	/// </summary>
	public float StartTime
	{
		get;
		set;
	}

	/// <summary>
	/// Only the battle branch of LoadLevels updates this, so other loads keep the previous value.
	/// </summary>
	public bool MonoRailLoaded
	{
		get;
		set;
	}
	
	/// <summary>
	/// The load queue. A non-empty list makes Update start DoLoadLevels. LoadLevels stores the
	/// caller's list itself, so the Clear at the end of a load empties that caller's list too.
	/// </summary>
	List < string > LevelsToLoad;
	public GameObject LoadingUI;
	public Image background;
	public Image progressImage;
	public GameObject loadingGroup;
	public Text loadingText;
	
	protected int DefaultLayer;
	
	protected int CurrentAnimationStateID;
	protected int DefaultStateID;
	protected int HiddenStateID;
	protected int LoadStateID;
	
	/// <summary>
	/// Set when "eventsystem" is queued; Hide reads it to report a reboot rather than a level load.
	/// </summary>
	private bool rebooting;
	/// <summary>
	/// The first Hide reports an app start, whatever the other flags say.
	/// </summary>
	private bool initialLoad = true;
	private string levelLoaded = string.Empty;
	/// <summary>
	/// Lowercased names of bundle levels loaded in the previous pass. They are unloaded after the
	/// next switch to the empty scene.
	/// </summary>
	List<string> bundlesToUnload = new List<string>();

	/// <summary>
	/// Loaded references keyed by GUID, filled by the SetupLoader callbacks.
	/// GetSecondStageItemsToLoad reads it to find performers' customisation props.
	/// </summary>
	public Dictionary<string, object> OnDemandReferences
	{
		get;
		private set;
	}
	
	protected override void Awake()
	{
		// The dictionary is created here, before Start queues the first load, so loader callbacks
		// always have a target.
		base.Awake();
		
		OnDemandReferences = new Dictionary<string, object>();
		
		Ready = false;
		StartTime = 0;
	}
	
	public void Start()
	{
		LevelsToLoad = new List< string >();
		// Keeps the loading UI alive across the SceneManager.LoadScene("empty") swap in
		// DoLoadLevels.
		DontDestroyOnLoad(LoadingUI);
		Ready = true;
		
		LoadLevel("startup");
	}
	
	public void LoadLevel(string level)
	{
		LoadLevels(new List<string>() { level });
	}
	
	/// <summary>
	/// Only queues; the load starts from Update on a later frame. Example: ["monorail_arena",
	/// "gff_hybrid_double_trouble"] sets levelLoaded to "monorail_arena" and MonoRailLoaded to
	/// true.
	/// </summary>
	public void LoadLevels(List<string> levels)
	{
		foreach(string level in levels)
		{
			Debug.Log("LoadLevels: " + level);
		}

		// A second request before Hide runs keeps the earlier timestamp.
		if (StartTime == 0)
		{
			StartTime = Time.realtimeSinceStartup;
		}

		if (levels.Contains("eventsystem"))
		{
			rebooting = true;
		}
		else if (levels.Contains("gff_hybrid_double_trouble"))
		{
			levelLoaded = levels.Find((x) => x != "gff_hybrid_double_trouble");
			
			MonoRailLoaded = levelLoaded.ToLower().Contains("monorail");
		}
		else
		{
			levelLoaded = "load_map";
		}
		
		LevelsToLoad = levels;
		LoadingUI.SetActive(true);
		// Shown black until DoLoadLevels sets the sprite and turns it white.
		background.color = Color.black;
	}
	
	/// <summary>
	/// Adds each prop's four on-demand assets, skipping the null ones. The HashSet drops duplicates
	/// according to the reference type's equality.
	/// </summary>
	void GetItemsToLoad(ActionBase a, 
						ref HashSet<IOnDemandReference> items_to_load)
	{
		if (a.Props != null)
		{
			foreach(var prop in a.Props.Keys)
			{
				Prop p = a.Props[prop];
				if (!p.onDemandPropPrefab.IsNull)
				{
					items_to_load.Add(p.onDemandPropPrefab);
				}
				if (!p.onDemandPerkPropPrefab.IsNull)
				{
					items_to_load.Add(p.onDemandPerkPropPrefab);
				}
				if (!p.onDemandSoundEffect.IsNull)
				{
					items_to_load.Add(p.onDemandSoundEffect);
				}
				if (!p.onDemandPerkSoundEffect.IsNull)
				{
					items_to_load.Add(p.onDemandPerkSoundEffect);
				}
			}
		}
	}
	
	/// <summary>
	/// Collects every status-effect and heal VFX, both the standard effect and each elemental
	/// variant.
	/// </summary>
	void GetStatusEffectsToLoad(ref HashSet<IOnDemandReference> items_to_load)
	{
		foreach(CardManager.PerkEffects puff in SingletonConfig<CardManager>.Instance.StatusEffectVFX)
		{
			foreach(CardManager.PerkEffect effect in puff.effects)
			{
				if (!effect.standardEffect.IsNull)
				{
					items_to_load.Add(effect.standardEffect);
				}
				foreach(OnDemandGameObject varient in effect.elementalVariants)
				{
					if (!varient.IsNull)
					{
						items_to_load.Add(varient);
					}
				}
			}
		}

		if (SingletonConfig<CardManager>.Instance.HealVFX != null)
		{
			foreach(CardManager.PerkEffect effect in SingletonConfig<CardManager>.Instance.HealVFX.effects)
			{
				if (!effect.standardEffect.IsNull)
				{
					items_to_load.Add(effect.standardEffect);
				}
				foreach(OnDemandGameObject varient in effect.elementalVariants)
				{
					if (!varient.IsNull)
					{
						items_to_load.Add(varient);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// The true argument makes GetComponentsInChildren include inactive children, so disabled
	/// actions and effects are preloaded as well.
	/// </summary>
	public void GetItemsToLoad(Card c, 
						ref HashSet<IOnDemandReference> items_to_load)
	{
		if (!c.onDemandWeaponPrefab.IsNull)
		{
			items_to_load.Add(c.onDemandWeaponPrefab);
		}

		if (!c.OnDemandIconImage.IsNull)
		{
			items_to_load.Add(c.OnDemandIconImage);
		}
		
		foreach(ActionBase a in c.GetComponentsInChildren<ActionBase>(true))
		{
			GetItemsToLoad(a, ref items_to_load);
		}
		
		foreach(CardEffectBase a in c.GetComponentsInChildren<CardEffectBase>(true))
		{
			if (!a.onDemandStatusEffectPrefab.IsNull)
			{
				items_to_load.Add(a.onDemandStatusEffectPrefab);
			}
		}
	}
	
	/// <summary>
	/// The performer is added only when the combatant asks for preloading. Cards come from
	/// CardPrefabs plus the limit-break card.
	/// </summary>
	public void GetItemsToLoad(Combatant c, 
						ref HashSet<IOnDemandReference> items_to_load)
	{
		if (c.ShouldPreloadPerformer())
		{
			items_to_load.Add(c.performerParent);
		}

		foreach(GameObject card in c.CardPrefabs)
		{
			Card card_script = card.GetComponent<Card>();
			if (card_script)
			{
				GetItemsToLoad(card_script, ref items_to_load);
			}
		}
		if (c.LimitBreakCardPrefab)
		{
			Card card_script = c.LimitBreakCardPrefab.GetComponent<Card>();
			if (card_script)
			{
				GetItemsToLoad(card_script, ref items_to_load);
			}
		}
		if (!c.EnemyTeamTimeLineSprite.IsNull)
		{
			items_to_load.Add(c.EnemyTeamTimeLineSprite);			
		}
		if (!c.TimeLineSprite.IsNull)
		{
			items_to_load.Add(c.TimeLineSprite);			
		}
	}
	
	public void GetItemsToLoad(Archetype a,
						ref HashSet<IOnDemandReference> items_to_load)
	{
		if (a.combatantPrefab.ShouldPreloadPerformer())
		{
			items_to_load.Add(a.combatantPrefab.performerParent);			
		}
		
		if (!a.combatantPrefab.TimeLineSprite.IsNull)
		{
			items_to_load.Add(a.combatantPrefab.TimeLineSprite);			
		}
		
		if (!a.combatantPrefab.EnemyTeamTimeLineSprite.IsNull)
		{
			items_to_load.Add(a.combatantPrefab.EnemyTeamTimeLineSprite);			
		}

		// Team membership picks the deck: player members use AttackDeck, opponent members use
		// DefenceDeck. An archetype in neither team adds no deck cards.
		if (DungeonFlow.Instance.PlayerTeam != null &&
			DungeonFlow.Instance.PlayerTeam.Members != null &&
			DungeonFlow.Instance.PlayerTeam.IsMember(a))
		{
			foreach(Card card in a.AttackDeck)
			{
				GetItemsToLoad(card, ref items_to_load);
			}
		}
		else if (DungeonFlow.Instance.OpponentTeam != null &&
				 DungeonFlow.Instance.OpponentTeam.Members != null &&
				 DungeonFlow.Instance.OpponentTeam.IsMember(a))
		{
			foreach(Card card in a.DefenceDeck)
			{
				GetItemsToLoad(card, ref items_to_load);
			}
		}

		foreach(WeaponReplacement replacement in a.WeaponReplacements)
		{
			if (!replacement.onDemandBaseWeapon.IsNull)
			{
				items_to_load.Add(replacement.onDemandBaseWeapon);
			}
			if (!replacement.onDemandReplacementWeapon.IsNull)
			{
				items_to_load.Add(replacement.onDemandReplacementWeapon);
			}
		}

		foreach(ArchetypeAbility ability in a.Abilities)
		{
			if (ability.performerPrefab)
			{
				ArchetypeAbilityLimitBreak lb = ability.performerPrefab as ArchetypeAbilityLimitBreak;
				if (lb && lb.Card)
				{
					GetItemsToLoad(lb.Card, ref items_to_load);
				}
				
				ArchetypeAbilityPlayCard pc = ability.performerPrefab as ArchetypeAbilityPlayCard;
				if (pc && pc.Card)
				{
					GetItemsToLoad(pc.Card, ref items_to_load);
				}
			}
		}
			
		// If an onboarding step overrides decks, its player deck for this archetype is preloaded
		// too.
		Onboarding.IOverrideDeck step = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck;

		if( step != null )
		{
			List < GameObject > cards = step.GetPlayerDeck(a);
		
			foreach(GameObject card in cards)
			{
				Card card_script = card.GetComponent<Card>();
				if (card_script)
				{
					GetItemsToLoad(card_script, ref items_to_load);
				}
			}
		}
	}

	/// <summary>
	/// Works only on references that are already loaded, because it opens each loaded performer to
	/// find its customisation props. That is why DoLoadLevels builds the second-stage loader only
	/// after the first loader has finished.
	/// </summary>
	public void GetSecondStageItemsToLoad(	 ref HashSet<IOnDemandReference> items_to_load)
	{
		foreach(var item in OnDemandReferences)
		{
			OnDemandGameObject performer_object = item.Value as OnDemandGameObject;
			if (performer_object != null)
			{
				GameObject go = performer_object.GetReference();
				if (go != null)
				{
					Performer performer = go.GetComponentInChildren<Performer>();
					if (performer && performer.Customisation != null)
					{
						foreach(var custom in performer.Customisation)
						{
							for(int i = 0; i < custom.Value.props.Count; ++i)
							{
								if (!custom.Value.props[i].propPrefab.IsNull)
								{
									items_to_load.Add(custom.Value.props[i].propPrefab);
								}
							}
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Covers status effects, the dungeon's combatant prefabs and the player team. The opponent
	/// team is added only in PVP.
	/// </summary>
	void GetItemsToLoad(ref HashSet<IOnDemandReference> items_to_load)
	{
		GetStatusEffectsToLoad(ref items_to_load);
		
		foreach(Combatant c in DungeonFlow.Instance.Dungeon.GetCombatantPrefabs())
		{
			GetItemsToLoad(c, ref items_to_load);
		}

		foreach(CombatTeamMember m in DungeonFlow.Instance.PlayerTeam.Members)
		{
			if (m.Archetype)
			{
				GetItemsToLoad(m.Archetype, ref items_to_load);
			}
		}
		
		if (DungeonFlow.Instance.IsPVP())
		{
			foreach(CombatTeamMember m in DungeonFlow.Instance.OpponentTeam.Members)
			{
				if (m.Archetype)
				{
					GetItemsToLoad(m.Archetype, ref items_to_load);
				}
			}
		}
	}
	
	/// <summary>
	/// Each completion steps the named progress stage and records the item by GUID. An item with a
	/// null GUID still loads, but the second stage cannot find it.
	/// </summary>
	void SetupLoader(OnDemandReferenceLoader loader, IOnDemandReference item, Progress p, string s)
	{
		loader.AddReference(item, () => {
			p.Step(s);
			
			if (item.GUID != null)
			{
				OnDemandReferences[item.GUID] = item;
			}
		});
	}
	
	public IEnumerator DoLoadLevels()
	{
		// In battle mode the displayed bar creeps more slowly (0.006 instead of 0.020 per frame).
		progress = new Progress(LevelsToLoad.Contains("gff_hybrid_double_trouble"));
		
		// A fixed 0.01 step within a 0.1 total, so about ten steps fill the stage.
		progress.AddStage("unload1", 0.1f, 0.01f);

		System.GC.Collect();
		Debug.Log("DoLoadLevels");
		// Set before the first yield, so Update's Inactive check does not start a second coroutine
		// on the next frame.
		LoadingState = ELoadingState.Loading;
		
		TVCamera.Release();
		
		// tiny delay to ensure we have all the battle items destroyed
		yield return new WaitForEndOfFrame();

		// show visual notice that we're doing something
		loadingGroup.SetActive(true);
		progressImage.fillAmount = 0.0f;
		
		// always first load empty level to destroy all objects
		SceneManager.LoadScene("empty");
		Debug.Log("Finished loading empty level");

		foreach (var bundle in bundlesToUnload)
        {
            AssetBundleManager.UnloadAssetBundle(bundle, true);
            AssetBundleManager.UnloadAssetBundle(bundle, true);
        }
		
		bundlesToUnload.Clear();
		
		// Hide clears the sprite, so it is reloaded from Resources on each load.
		if (background.sprite == null)
		{
			Sprite fe_background = Resources.Load< Sprite >("LS_LoadingScreen_New_01");
			Debug.Log("Finished loading background sprite");
			background.sprite = fe_background;
		}
		
		// White leaves the sprite untinted; black was used while there was no sprite.
		background.color = Color.white;

		AsyncOperation unload_unused_op = Resources.UnloadUnusedAssets();
		while(!unload_unused_op.isDone)
		{
			Debug.Log("In the process of unloading unused assets");
			
			// Advances once per frame while unloading; Stage.Step stops adding once the stage's
			// total is reached.
			progress.Step("unload1");
			yield return null;
		}
		
		Debug.Log("Finished unloading unused assets");
		
		progress.End("unload1");

		int num_assets_to_load = LevelsToLoad.Count;
		
		progress.AddStage("music", 0.1f, 0.01f);
		yield return MusicManager.Instance.OnLevelLoading(LevelsToLoad);
		progress.End("music");
		
		bool should_load_combatants = LevelsToLoad.Contains("gff_hybrid_double_trouble");
		
		OnDemandReferenceLoader loader = null;
		
		if (should_load_combatants)
		{
			// load performers, on demand gameobjects and on demand shared textures
			OnDemandReferences.Clear();
			
			if (DungeonFlow.Instance != null && DungeonFlow.Instance.Dungeon != null)
			{
				HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
				GetItemsToLoad(ref items_to_load);

				loader = new OnDemandReferenceLoader();

				foreach(IOnDemandReference item in items_to_load)
				{
					SetupLoader(loader, item, progress, "loader");
				}
				
				loader.Load();
				
				// Added after Load(), and Step ignores unknown names. Any completion that fires
				// inside Load() therefore records its reference but adds no progress. With a
				// TotalCount of 60, each item adds 0.3 / 60 = 0.005.
				progress.AddStage("loader", 0.3f, loader.TotalCount);
			}
		}
		else
		{
			//force combatants to unload all data
			if (DungeonFlow.Instance != null && DungeonFlow.Instance.Dungeon != null)
			{
				HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
				// Collects the same set that a battle would load, plus the second-stage props.
				// This runs before OnDemandReferences is cleared below, so the previous load's
				// performers are still visible.
				GetItemsToLoad(ref items_to_load);
				
				GetSecondStageItemsToLoad(ref items_to_load);

				foreach(IOnDemandReference item in items_to_load)
				{
					item.Unload(true);
				}

				progress.AddStage("unload2", 0.1f, 0.01f);

				// Lets the Unload calls settle for a frame before asking Unity to free the unused
				// assets.
				yield return new WaitForEndOfFrame();

							unload_unused_op = Resources.UnloadUnusedAssets();
							while(!unload_unused_op.isDone)
							{
								progress.Step("unload2");
								yield return null;
							}
			}
			
			OnDemandReferences.Clear();
			
			Debug.Log("Finished unloading combatants");
		}
		
		List < AssetBundles.AssetBundleLoadOperation > level_downloads = new List< AssetBundles.AssetBundleLoadOperation >();
		
		foreach(string level in LevelsToLoad)
		{
			if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsBundle(level))
			{
				// Recorded in lowercase, the same form the download uses, so the next pass unloads
				// the matching bundle.
				bundlesToUnload.Add(level.ToLower());
				
				level_downloads.Add(AssetBundleManager.DownloadAsync(level.ToLower()));
			}
		}

		if (level_downloads.Count > 0)
		{
			// A finished download is stepped on every pass of the wait loop, not once. This stage
			// can therefore fill before all downloads finish, capped at 0.1 by Stage.Step.
			progress.AddStage("download_levels", 0.1f, level_downloads.Count);
		}
		
		bool downloading = false;
		// The connecting UI is shown only when bytes actually have to be downloaded.
		if (AssetBundleManager.TotalDownloadSize > 0)
		{
			downloading = true;
			ConnectingUI.Instance.Push();
		}
		
		bool failed = false;
		
		// wait for last resources (downloads) to complete
		bool finished = true;
		OnDemandReferenceLoader second_stage_loader = null;
		
		// Each frame pumps the first loader, then (once it has loaded) the second-stage loader,
		// then polls the downloads. finished stays true only if nothing is pending, and any
		// failure ends the coroutine with the Failed state.
		do 
		{
			finished = true;
			
			if (loader != null && loader.HasLoaded == false)
			{
				finished = false;
				if (loader.Update() == false)
				{
					failed = true;
				}
			}

			if (loader != null && loader.HasLoaded == true)
			{
				// Built exactly once, on the first pass after the first loader reports HasLoaded.
				if (second_stage_loader == null)
				{
					HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
					GetSecondStageItemsToLoad(ref items_to_load);

					second_stage_loader = new OnDemandReferenceLoader();

					foreach(IOnDemandReference item in items_to_load)
					{
						SetupLoader(second_stage_loader, item, progress, "second_loader");
					}
					
					second_stage_loader.Load();
					
					progress.AddStage("second_loader", 0.1f, second_stage_loader.TotalCount);
				}
				
				if (second_stage_loader != null && second_stage_loader.HasLoaded == false)
				{
					finished = false;
					if (second_stage_loader.Update() == false)
					{
						failed = true;
					}
				}
			}

			foreach(var op in level_downloads)
			{
				if (op.IsDone() == false)
				{
					finished = false;
				}
				else
				{
					progress.Step("download_levels");

					if (op.CompletedSuccessfully() == false)
					{
						failed = true;
					}
				}
			}

			if (failed)
			{
				Debug.Log("Failed to load");
				LoadingState = ELoadingState.Failed;
				yield break;
			}
			
			// Yields only while work remains, so the loop exits on the same frame everything
			// completes.
			if (!finished)
			{
				yield return null;
			}
		}
		while(finished == false && failed == false);

		if (downloading)
		{
			ConnectingUI.Instance.Pop();
		}
		
		// Battle weights add up to 1.0: unload1 0.1, music 0.1, loader 0.3, downloads 0.1,
		// second_loader 0.1 and load_levels 0.3. Without combatants, this stage takes the 0.7
		// share.
		if (should_load_combatants)
		{
			progress.AddStage("load_levels", 0.3f, LevelsToLoad.Count);
		}
		else
		{
			progress.AddStage("load_levels", 0.7f, LevelsToLoad.Count);
		}

		// Levels load one at a time, in queue order. A failed bundle level stops the load; other
		// scenes are added on top of the empty scene.
		foreach(string level in LevelsToLoad)
		{
			if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsBundle(level))
			{
				AssetBundles.AssetBundleLoadOperation async_op = AssetBundleManager.LoadLevelAsync(level.ToLower(), level, true);
				
				while(!async_op.IsDone())
				{
					yield return null;
				}
				
				if (async_op.CompletedSuccessfully())
				{
					progress.Step("load_levels");
				}
				else
				{
					Debug.Log("Failed to load: " + level);
					LoadingState = ELoadingState.Failed;
					yield break;
				}
			}
			else
			{
				AsyncOperation async_op = SceneManager.LoadSceneAsync(level, LoadSceneMode.Additive);
				while(!async_op.isDone)
				{
					yield return null;
				}
				progress.Step("load_levels");
			}
		}

		// Set directly, because LateUpdate stops updating the bar once the state leaves Loading.
		progressImage.fillAmount = 1;
		
		LevelsToLoad.Clear();
		LoadingState = ELoadingState.FinishedLoading;
	}
	
	/// <summary>
	/// Null until the first DoLoadLevels run; each run replaces it with a fresh instance.
	/// </summary>
	private Progress progress;
	
	/// <summary>
	/// value holds real progress from stage steps and ends. displayValue is what the bar shows: it
	/// creeps up each frame to at most 0.95 and is never below value.
	/// </summary>
	private class Progress
	{
		private class Stage
		{
			public Stage(string name, float total, int count)
			{
				this.name = name;
				this.total = total;
				// Spreads the stage's weight evenly over count steps, for example 0.1 across 4
				// downloads gives 0.025 per step.
				step = total / count;
			}
			public Stage(string name, float total, float step)
			{
				this.name = name;
				this.total = total;
				this.step = step;
			}
			/// <summary>
			/// Returns the amount added. The final step can overshoot the total: with total 0.1 and
			/// step 0.03, current reaches 0.12 before further calls return 0.
			/// </summary>
			public float Step()
			{
				if (current >= total)
					return 0;
				
				current += step;
				return step;
			} 
			public float total;
			float step;
			public float current;
			public string name = string.Empty;
		};
		
		private float value;
		private float displayValue;
		
		private bool battle;
		public Progress(bool battle)
		{
			this.battle = battle;
		}
		
		public float DisplayValue
		{
			get { return displayValue; }
		}
		
		private List< Stage > stages = new List< Stage >();
		
		public void AddStage(string name, float total, int count)
		{
			stages.Add(new Stage(name, total, count));
		}
		public void AddStage(string name, float total, float step)
		{
			stages.Add(new Stage(name, total, step));
		}
		
		/// <summary>
		/// Adds whatever remains, so the stage contributes exactly its total. An overshoot gives a
		/// negative remainder, such as 0.1 - 0.12 = -0.02.
		/// </summary>
		public void End(string s)
		{
			Stage stage = stages.Find(x => x.name == s);
			if (null == stage)
				return;

			value += stage.total - stage.current;
			
			if (value > 1.0f)
				value = 1.0f;
		}
		
		public void Step(string s)
		{
			// Find uses the first stage with this name; a fresh Progress per load keeps names
			// unique within a run.
			Stage stage = stages.Find(x => x.name == s);
			if (null == stage)
				return;
		
			value += stage.Step();
			
			if (value > 1.0f)
				value = 1.0f;
		}
		
		int frame;
		/// <summary>
		/// While nothing is downloading, the bar creeps forward: at 0.020 per frame it reaches the
		/// 0.95 cap in about 48 frames. The real value then lifts it past 0.95 when loading
		/// completes.
		/// </summary>
		public void Update()
		{
			if (AssetBundleManager.TotalDownloadSize <= 0)
			{
				displayValue += battle ? 0.006f : 0.020f;
			}
			if (displayValue > 0.95f)
				displayValue = 0.95f;
			
			if (value > displayValue)
	            displayValue = value;
		}
	};
	
	private enum ELoadingState
	{
		Inactive,
		Loading,
		FinishedLoading,
		Failed,
		Retry
	}
	
	private ELoadingState LoadingState = ELoadingState.Inactive;

	// this function is called every frame while the 'Loading...' screen is being displayed
	private void LateUpdate()
	{
		// Only runs during Loading, and after Update, so the bar shows this frame's progress
		// steps.
		if( progress != null)
		{
			if (LoadingState == ELoadingState.Loading)
			{
				progress.Update();
				progressImage.fillAmount = progress.DisplayValue;
			}
		}
		
	}

	private void Update()
	{
		// Needs Start to have created the list.
		if(LevelsToLoad.Count > 0) 
		{
			// A load starts from Inactive, or from Retry once there is no session or the session's
			// state machine is in "LoggedIn".
			if (LoadingState == ELoadingState.Inactive || (LoadingState == ELoadingState.Retry && (Session.Instance == null || Session.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")))
			{
				StartCoroutine(DoLoadLevels());
			}
		}
		
		// Waiting for levels to be loaded, don't show dungeon UI canvas yet
		if (LoadingState == ELoadingState.FinishedLoading)
		{
			loadingGroup.SetActive(false);
			// The front end only needs Hide. In a game, when SendEvent("IntroCutscene") returns
			// true, only the canvas and Hide are handled here and BeginGame is not called.
			if (FrontEnd.Instance)
			{
                StartCoroutine(Hide());
			}
			else if ( Game.Instance != null )
			{
				Game.Instance.ConnectToScene();

                // Don't show canvas master group until we're ready here
                if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("IntroCutscene"))
                {
                    Game.Instance.MainCanvas.gameObject.SetActive(true);
                    StartCoroutine(Hide());
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OnDungeonLoaded");
                    BeginGame();
                }
                else
				{
					// We've loaded the dungeon, let's activate the canvas so
					// we can stream in OSS properly, only relevant cutscene characters
					// should be showing (fillers) anyway
					Game.Instance.MainCanvas.gameObject.SetActive(true);

					StartCoroutine(Hide());	
				}
			}
			else if (Session.Instance.GetComponent<StateMachine>().CurrentState == "Resetting")
			{
				Session.Instance.DestroySessionObjects();
				
				StartCoroutine(Session.Instance.GetComponent<StateMachine>().SendEventNextFrame("Reset"));
			}

			// Reset so Update can start the next queued load.
			LoadingState = ELoadingState.Inactive;
		}
		else if (LoadingState == ELoadingState.Failed)
		{
			// The queue is dropped and "eventsystem" is loaded directly, without LoadLevels or the
			// loading screen, before "DownloadFailed" is reported.
			LoadingState = ELoadingState.Inactive;
			LevelsToLoad.Clear();

			SceneManager.LoadScene("eventsystem");
			Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
		}
		else
		{
			// Refreshed every frame, using the localised text once a localisation manager exists.
			if (LocalisationManager.Instance == null)
			{
				loadingText.text = "Loading...";
			}
			else
			{
				loadingText.text = "FE_LOADING".Localise();
			}
		}
	}
	
	/// <summary>
	/// Objects are created before "Initialised" is sent, and the game starts last.
	/// </summary>
	public void BeginGame()
	{
		Game.Instance.CreateStuff();
		DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Initialised");
		Game.Instance.StartGame();
	}

	/// <summary>
	/// Clears the sprite and hides the UI, waits for the front-end transition or 0.1 s, frees
	/// unused assets and reports analytics. The order of priority is first app start, then reboot,
	/// then level load.
	/// </summary>
	IEnumerator Hide()
	{
		background.sprite = null;
		LoadingUI.SetActive(false);

		// take few frames to destroy all loaded assets
		if (FrontEnd.Instance)
		{
			FrontEnd.Instance.screenTransition.TransitionFrom("MainMap", -1f);
			// Rechecks the instance, because the front end can be destroyed during the transition.
			while(FrontEnd.Instance != null && FrontEnd.Instance.screenTransition.IsTransitioning())
			{
				yield return null;
			}
		}
		else
		{
			yield return new WaitForSeconds(0.1f);
		}
		
		AsyncOperation unload_unused_op = Resources.UnloadUnusedAssets();
		while(!unload_unused_op.isDone)
		{
			yield return null;
		}
		
		if (initialLoad)
		{
			initialLoad = false;
			Analytics.OnAppStart();
		}
		else if (rebooting)
		{
			Analytics.OnAppReboot(StartTime);
			rebooting = false;
		}
		else
		{
			Analytics.OnAppLoadLevel(StartTime, levelLoaded);
		}
		
		if (FrontEnd.Instance != null)
		{
			// Sanity check to see if we've already completed the prereq step.
			if(Session.Instance.Player.HasCompletedOnboardingStep(FrontEnd.Instance.authenticationPrerequisiteStep))
			{
				FrontEnd.Instance.ReadyToAuthenticate = true;
			}

			if (Session.Instance.HasSentSessionStartEvent == false)
			{
				Session.Instance.HasSentSessionStartEvent = true;
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("SessionStart");
			}

			SingletonConfig<DailyLogin>.Instance.ShowDailyLoginCalendarIfNeeded();
		}

		// Reset so the next LoadLevels call records a new start time.
		StartTime = 0;
		
		System.GC.Collect();
	}
}
