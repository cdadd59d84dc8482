/*
 * Plays a scripted conversation between a left and a right character. Init copies the item list
 * and sets WaitingToStart. Update then runs a state machine: it loads each narrator's prefab,
 * builds one animator instance per narrator, brings in the character panels and steps through the
 * items with ShowNextItem. At the end it hides everything, destroys the instances, unloads assets
 * and calls OnFinished. Each of the two Actor slots borrows one pooled animator at a time. Every
 * frame Update also moves that animator's scale and tint toward the active or inactive look and
 * sets its mouth layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.UI;

public class ConversationUI : MonoBehaviour
{
	/// <summary>
	/// Yields null when the singleton instance converts to false, such as a destroyed Unity object,
	/// not just when the reference is null.
	/// </summary>
	public Onboarding.OnboardingManager OnboardingManagerInstance =>
		SingletonConfig<Onboarding.OnboardingManager>.Instance ? SingletonConfig<Onboarding.OnboardingManager>.Instance : null;
	public CutsceneInterface CutsceneInterface { get; set; }
	public bool LeaveLetterboxed { get; set; }
	/// <summary>
	/// Phases polled by Update. ShowNextItem does nothing unless the state is ReadyForNext.
	/// </summary>
	public enum EState
	{
		Inactive,
		WaitingToStart,
		LoadCharacters,
		Intro,
		ShowingNewItem,
		ReadyForNext,
		TV,
		WaitingForMovement,
		Outro,
		UnloadCharacters,
	}

	/// <summary>
	/// Left and Right are cast to int to index ActorUI (0 and 1). None means no side is drawn at
	/// active scale and tint.
	/// </summary>
	public enum ESide
	{
		Left,
		Right,
		None,
	}

	/// <summary>
	/// One step of the script. Each Inspect attribute names a predicate below that decides whether
	/// the inspector shows the field.
	/// </summary>
	[Serializable]
	public class Item
	{
		public enum EType
		{
			Dialogue,
			Enter,
			Leave,
			NextShot,
			Emote,
		}

		public enum EEmote
		{
			Idle,
			Greet,
			Showoff,
			GlanceRight
		}

		public EType Type;

		[Inspect("IsEmote")]
		public EEmote EmoteType;

		/// <summary>
		/// Sent to the animator as the float parameter "Emote" when this item plays.
		/// </summary>
		[Inspect("IsEmote")]
		public int Emote;

		[Inspect("HasNarrator")]
		public ENarrator Narrator;

		[Inspect("HasNarrator")] public bool HideNarrator;
		[Inspect("NarratorHidden")] public Vector2 OverrideBubblePos;

		[Inspect("IsDialogue")]
		public string BodyText;

		[Inspect("HasNarrator")]
		public ESide Side;

		[Inspect("HasNarrator")]
		public int YPos;

		[Inspect("HasNarrator")]
		public int BubbleYPos;

		public AudioClip Audio;

		private bool IsDialogue()
		{
			return Type == EType.Dialogue;
		}

		public bool IsEmote()
		{
			return Type == EType.Emote;
		}

		/// <summary>
		/// Every type except NextShot uses the narrator, side and position fields.
		/// </summary>
		public bool HasNarrator()
		{
			return Type != EType.NextShot;
		}

		public bool NarratorHidden()
		{
			return HideNarrator;
		}
	}

	/// <summary>
	/// The UI for one side: its container, speech bubble and text, plus the animator it currently
	/// borrows from the conversation's pool.
	/// </summary>
	[Serializable]
	public class Actor
	{
		[HideInInspector]
		public Animator Animator;
		public Onboarding.OnboardingManager.NarratorInfo NarratorInfo;

		[HideInInspector]
		public UIShowHide CharacterShowHide;

		public HorizontalLayoutGroup CharacterLayout;

		public UIShowHide Bubble;
		public GameObject Arrows;

		public ConversationUI Conversation { get; set; }

		public TMPro.TextMeshProUGUI MessageBody;

		public RectTransform Container;

		[HideInInspector]
		public Vector3 DefaultScale;

		[HideInInspector]
		public Vector2 BubbleDefaultPos;

		[HideInInspector]
		public Image BubbleImage;

		public Vector3 InactiveScale { get; set; }

		public Vector3 ActiveScale { get; set; }

		public float RotationDir { get; set; }

		public float BubbleDir { get; set; }

		public bool Talking { get; set; }

		/// <summary>
		/// Animator layer indices, found by name in UpdatePos. They stay -1 until found, and Set
		/// resets them because the animator may change.
		/// </summary>
		private int CutsceneLayer;

		private int MouthLayer;

		public ESide Side { get; set; }

		public Color Tint { get; set; }

		/// <summary>
		/// The reset comes first so that SetNarrator's call to UpdatePos looks the layers up again
		/// on the possibly new animator. The emote is then applied to that animator. DoBegin passes
		/// is_set_up true, so pre-positioning plays idle and not the emote.
		/// </summary>
		public void Set(Item item, bool is_set_up = false)
		{
			CutsceneLayer = -1;
			MouthLayer = -1;
			Talking = false;

			SetYPos(item.YPos);
			SetBubbleYPos(item.BubbleYPos);
			SetNarrator(item.Narrator, item.HideNarrator);
			if (item.HideNarrator)
			{
				SetOverrideBubblePos(item.OverrideBubblePos);
			}

			if (item.IsEmote() && !is_set_up)
				SetEmote(item.Emote);
			else
				SetIdle();
		}

		public void SetYPos(int y)
		{
			Container.anchoredPosition = new Vector2(0, y);
		}

		public void SetBubbleYPos(int y)
		{
			Bubble.transform.GetComponent<RectTransform>().anchoredPosition = BubbleDefaultPos + new Vector2(0, y);
		}

		/// <summary>
		/// Moves the bubble to p, read in its parent's local space, then caps its width at 1100.
		/// For example, at 1920x1080 the width is 1536*1.778≈2730.7. On the left with p.x=200 this
		/// gives (int)1165.3-50=1115, capped to 1100. On the right with p.x=-500 it gives
		/// 865-50=815.
		/// </summary>
		public void SetOverrideBubblePos(Vector2 p)
		{
			var np = Bubble.transform.parent.TransformPoint(p.x, p.y, 0);
			Bubble.transform.position = np;
			int max_width = 1100;
			float aspect = (float)Screen.width / Screen.height;
			float width = 1536 * aspect;
			if(Side == ESide.Left) {
				max_width = (int)(width / 2 - p.x) - 50;
			} else {
				max_width = (int)(width / 2 + p.x) - 50;
			}
			max_width = max_width < 1100 ? max_width : 1100;
			Vector2 s = Bubble.transform.GetComponent<RectTransform>().sizeDelta;
			s.x = max_width;
			Bubble.transform.GetComponent<RectTransform>().sizeDelta = s;
		}

		/// <summary>
		/// Does nothing when there is no animator or no layer named "cutscene". Otherwise it
		/// cross-fades over 0.3s to the "Emote" state on that layer.
		/// </summary>
		public void SetEmote(int emote)
		{
			if (Animator && CutsceneLayer != -1)
			{
				Animator.CrossFade("Emote", 0.3f, CutsceneLayer);
				Animator.SetFloat("Emote", emote);
			}
		}

		public void SetIdle()
		{
			if (Animator && CutsceneLayer != -1)
			{
				Animator.CrossFade("Idle", 0.3f, CutsceneLayer);
			}
		}

		/// <summary>
		/// The InstantiatedAnimators indexer requires the narrator to have been loaded by
		/// LoadCharacters. When the animator changes, the old one is returned to the pool and the
		/// new one starts at inactive scale, rotated by RotationOffset mirrored through
		/// RotationDir.
		/// </summary>
		public void SetNarrator(ENarrator narrator, bool hide)
		{
			NarratorInfo = Conversation.OnboardingManagerInstance.Narrators[(int) narrator];
			MessageBody.color = NarratorInfo.BodyTextColor;
			BubbleImage.color = NarratorInfo.BubbleTint;
			Tint = Conversation.InactiveTint;

			if (Animator != Conversation.InstantiatedAnimators[narrator])
			{
				if (Animator)
				{
					Conversation.ReturnAnimator(Animator);
					Animator = null;
				}

				Animator = Conversation.GetAnimator(narrator);
				Animator.transform.parent.parent.localScale = InactiveScale;
				Animator.transform.parent.parent.localRotation =
					Quaternion.Euler(0f, NarratorInfo.RotationOffset * RotationDir, 0);
			}
			Bubble.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(NarratorInfo.BubblePos.x * BubbleDir, NarratorInfo.BubblePos.y);
			// Hiding the narrator deactivates only the animator's parent, so the bubble can still
			// show.
			Animator.transform.parent.gameObject.SetActive(!hide);
			UpdatePos();
		}

		/// <summary>
		/// Runs every frame from Update. Layer lookup compares names in lower case, and if several
		/// layers match, the last one wins.
		/// </summary>
		public void UpdatePos()
		{
			if (Animator)
			{
				// Try to find layers if they haven't been aquired yet
				if (CutsceneLayer == -1)
				{
					for (int i = 0; i < Animator.layerCount; i++)
					{
						if (Animator.GetLayerName(i).ToLower() == "cutscene")
							CutsceneLayer = i;
					}
				}

				if (MouthLayer == -1)
				{
					for (int i = 0; i < Animator.layerCount; i++)
					{
						if (Animator.GetLayerName(i).ToLower() == "mouth")
							MouthLayer = i;
					}
				}

				// If layers found
				if (CutsceneLayer != -1)
				{
					Animator.SetLayerWeight(CutsceneLayer, 1);
				}

				if (MouthLayer != -1)
				{
					// The mouth layer is weighted fully while Talking and off otherwise. Update
					// sets Talking after this call, so the weight follows the previous frame's
					// flag.
					float target = Talking ? 1 : 0;
					Animator.SetLayerWeight(MouthLayer, target);
				}

				// Moves the animator's grandparent to the world origin of CharacterLayout,
				// expressed in the great-grandparent's space, with z forced to 0.
				Vector3 localToWorld = CharacterLayout.transform.TransformPoint(Vector3.zero);
				Vector3 worldToLocal = Animator.transform.parent.parent.parent.InverseTransformPoint(localToWorld);
				worldToLocal.z = 0;
				Animator.transform.parent.parent.localPosition = worldToLocal;
			}
		}
	}

	/// <summary>
	/// Replaced by a copy in Init, so later edits to the caller's list do not affect a running
	/// conversation.
	/// </summary>
	public List<Item> Items;
	public GameObject CharacterContainer;

	public Color InactiveTint;
	public Color SceneTint;

	public float InactiveScale = 0.9f;
	public float ActiveScaleSpeed = 20.0f;

	public AudioSource AudioSource;

	[HideInInspector] public Action OnFinished;
	[HideInInspector] public Action<int> OnAdvance;

	/// <summary>
	/// Indexed by ESide. Awake and the rest of the class assume entries 0 and 1 exist.
	/// </summary>
	[Collection(typeof(ESide))] public Actor[] ActorUI;

	public GameObject NextButton;

	public GameObject TapToContinue;

	/// <summary>
	/// -1 before the first item (set in DoBegin), afterwards the index of the item last shown.
	/// </summary>
	private int CurrentItem = 0;
	private ESide ActiveSide = ESide.None;

	private EState CurrentState = EState.Inactive;

	private float TVTimer = 0;

	/// <summary>
	/// One entry per distinct narrator that has a prefab. The paired animator dictionary holds that
	/// narrator's single instance, shared by whichever actor borrows it.
	/// </summary>
	private Dictionary<ENarrator, OnDemandGameObject> LoadedCharacters;
	private Dictionary<ENarrator, Animator> InstantiatedAnimators;

	/// <summary>
	/// Index 1 (right) gets unit scale and the others are mirrored on x. With the default 0.9, the
	/// left inactive scale is (-0.9,0.9,0.9). RotationDir and BubbleDir are +1 for index 0 and -1
	/// otherwise.
	/// </summary>
	private void Awake()
	{
		for (int i = 0; i < ActorUI.Length; ++i)
		{
			ActorUI[i].Conversation = this;
			ActorUI[i].ActiveScale = (i == 1) ? Vector3.one : new Vector3(-1.0f, 1.0f, 1.0f);
			ActorUI[i].InactiveScale = ActorUI[i].ActiveScale * InactiveScale;
			ActorUI[i].RotationDir = (i == 0) ? 1 : -1;
			ActorUI[i].BubbleDir = (i == 0) ? 1 : -1;
			ActorUI[i].Side = (ESide)i;
		}

		for (int i = 0; i < 2; ++i)
		{
			ActorUI[i].CharacterShowHide = ActorUI[i].CharacterLayout.GetComponent<UIShowHide>();
			ActorUI[i].BubbleImage = ActorUI[i].Bubble.gameObject.GetComponentInChildren<Image>();
			ActorUI[i].DefaultScale = Vector3.one;
			ActorUI[i].BubbleDefaultPos = (ActorUI[i].Bubble.transform as RectTransform).anchoredPosition;
		}

		TapToContinue.SetActive(false);
	}

	/// <summary>
	/// Setting WaitingToStart makes the next Update start loading. With explicit_close the
	/// NextButton is shown, and the last item then stays up instead of closing on its own.
	/// </summary>
	public void Init(List<Item> items, bool tv, bool explicit_close, Action on_finished, Action<int> onAdvance = null)
	{
		OnFinished = on_finished;
		OnAdvance = onAdvance;

		Items = new List<Item>(items);

		for (int i = 0; i < 2; ++i)
		{
			ActorUI[i].CharacterShowHide.Initialise();
			ActorUI[i].Container.gameObject.SetActive(false);
			if (ActorUI[i].Arrows)
			{
				ActorUI[i].Arrows.SetActive(true);
			}
		}

		CurrentState = EState.WaitingToStart;
		if (NextButton)
		{
			NextButton.SetActive(explicit_close);
		}

		TapToContinue.SetActive(false);

		if (LetterBox.Instance)
		{
			LetterBox.Instance.ShowScanLines = tv;
		}

		LeaveLetterboxed = false;
	}

	/// <summary>
	/// Prepares each side from the first item on that side that uses a narrator, makes only the
	/// used sides visible, and starts their show animations. Intro then waits for those animations
	/// to finish.
	/// </summary>
	private void DoBegin()
	{
		CurrentItem = -1;

		if (Items.Count > 0)
		{
			ActiveSide = ESide.None;
			SetActiveSide(Items[0].Side);

			for (int i = 0; i < 2; ++i)
			{
				// Cleared so that Set borrows a fresh animator instead of returning one from an
				// earlier run.
				ActorUI[i].Animator = null;
			}

			bool left = false;
			bool right = false;

			for (int i = 0; i < Items.Count; ++i)
			{
				if (Items[i].Side == ESide.Left && Items[i].HasNarrator())
				{
					if (!left)
					{
						ActorUI[0].Set(Items[i], true);
					}

					left = true;
				}

				if (Items[i].Side == ESide.Right && Items[i].HasNarrator())
				{
					if (!right)
					{
						ActorUI[1].Set(Items[i], true);
					}

					right = true;
				}
			}

			ActorUI[0].Container.gameObject.SetActive(left);
			ActorUI[1].Container.gameObject.SetActive(right);

			if (left)
			{
				ActorUI[0].CharacterShowHide.Initialise();
				ActorUI[0].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
				ActorUI[0].Bubble.Initialise();
				ActorUI[0].Bubble.SetState(UIShowHide.EState.Hidden);
				ActorUI[0].CharacterShowHide.Show();
			}

			if (right)
			{
				ActorUI[1].CharacterShowHide.Initialise();
				ActorUI[1].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
				ActorUI[1].Bubble.Initialise();
				ActorUI[1].Bubble.SetState(UIShowHide.EState.Hidden);
				ActorUI[1].CharacterShowHide.Show();
			}

			// Starting scales are snapped; during the conversation Update eases them instead.
			for (int i = 0; i < 2; ++i)
			{
				var s = (ActiveSide == (ESide)i) ? ActorUI[i].ActiveScale : ActorUI[i].InactiveScale;
				if (ActorUI[i].Animator)
					ActorUI[i].Animator.transform.parent.parent.localScale = s;
			}
		}

		CurrentState = EState.Intro;
		TapToContinue.SetActive(false);

		if (LetterBox.Instance)
			LetterBox.Instance.TurnOn(false);
	}

	[Inspect]
	public void LoadCharactersAndBegin()
	{
		CurrentState = EState.LoadCharacters;
		StartCoroutine(LoadCharacters());
	}

	/// <summary>
	/// A null placeholder marks a narrator as queued, so repeated narrators are only loaded once.
	/// If loader.Update fails, the error is logged and the state stays LoadCharacters, so the
	/// conversation never starts.
	/// </summary>
	IEnumerator LoadCharacters()
	{
		var loader = new OnDemandReferenceLoader();
		LoadedCharacters = new Dictionary<ENarrator, OnDemandGameObject>();
		InstantiatedAnimators = new Dictionary<ENarrator, Animator>();

		foreach (var item in Items)
		{
			var obj_info = OnboardingManagerInstance.Narrators[(int)item.Narrator].NarratorPrefab;
			if (obj_info != null && !obj_info.IsNull && !LoadedCharacters.ContainsKey(item.Narrator))
			{
				LoadedCharacters.Add(item.Narrator, null);
				loader.AddReference(obj_info, () => { LoadedCharacters[item.Narrator] = obj_info; });
			}
		}

		loader.Load(this);

		while (!loader.HasLoaded)
		{
			if (!loader.Update())
			{
				Debug.LogError("Error loading conversation");
				yield break;
			}
			else
			{
				yield return 0;
			}
		}

		foreach (var kvp in LoadedCharacters)
		{
			var instantiated = Instantiate(kvp.Value.GetReference());
			var anim = instantiated.GetComponentInChildren<Animator>();
			InstantiatedAnimators.Add(kvp.Key, anim);
			// Any Performer component is destroyed. Each instance is then wrapped in a new parent
			// under CharacterContainer and left inactive until an actor borrows it.
			var performer = anim.GetComponent<Performer>();
			if (performer) Destroy(performer);
			var container = new GameObject(anim.name + "_Contaniner");
			container.transform.SetParent(CharacterContainer.transform, false);
			instantiated.transform.SetParent(container.transform, false);
			instantiated.SetActive(false);

			var narrator = OnboardingManagerInstance.Narrators[(int) kvp.Key];
			instantiated.transform.localPosition = narrator.PositionOffset;
		}

		DoBegin();
	}

	IEnumerator UnloadCharacters()
	{
		// StartCoroutine runs this up to the first yield, so the state changes before Update's
		// next frame and the Outro branch does not start a second unload.
		CurrentState = EState.UnloadCharacters;
		
		for (int i = 0; i < 2; ++i)
		{
			ActorUI[i].Animator = null;
		}

		foreach (var pair in InstantiatedAnimators)
		{
			Destroy(pair.Value.transform.parent.parent.gameObject);
		}

		InstantiatedAnimators.Clear();

		foreach (var pair in LoadedCharacters)
		{
			pair.Value.Unload(true);
		}

		LoadedCharacters.Clear();

		// Instances are destroyed and prefabs released first, so the later asset sweep can free
		// them.
		yield return new WaitForEndOfFrame();
		var async = Resources.UnloadUnusedAssets();

		while (!async.isDone)
		{
			yield return null;
		}

		CurrentState = EState.Inactive;

		// Scan lines are switched off only when a finish callback exists.
		if (OnFinished != null)
		{
			if (LetterBox.Instance)
			{
				LetterBox.Instance.ShowScanLines = false;
			}

			OnFinished();
		}
	}

	/// <summary>
	/// Deactivates the animator's grandparent rather than destroying it, so GetAnimator can hand it
	/// out again.
	/// </summary>
	public void ReturnAnimator(Animator a)
	{
		a.transform.parent.parent.gameObject.SetActive(false);
	}

	/// <summary>
	/// Returns null and logs an error for a narrator that was not instantiated.
	/// </summary>
	public Animator GetAnimator(ENarrator narrator)
	{
		if (InstantiatedAnimators.ContainsKey(narrator))
		{
			var a = InstantiatedAnimators[narrator];
			a.transform.parent.parent.gameObject.SetActive(true);
			return a;
		}

		Debug.LogError("No performer created for " + narrator);

		return null;
	}

	private void Update()
	{
		switch (CurrentState)
		{
			// LoadCharactersAndBegin changes the state, so this runs once per Init.
			case EState.WaitingToStart:
				LoadCharactersAndBegin();
				break;
			case EState.Intro:
				bool showing = true;
				for (int i = 0; i < 2; ++i)
				{
					if (ActorUI[i].Container.gameObject.activeSelf &&
					    ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Showing)
					{
						showing = false;
					}
				}

				if (showing)
				{
					CurrentState = EState.ReadyForNext;
					ShowNextItem();
				}

				break;
			// Both panels must have settled (Hidden or Showing), whether or not their container is
			// active.
			case EState.WaitingForMovement:
				if (ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Hidden
				    || ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
				{
					if (ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Hidden
					    || ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
					{
						CurrentState = EState.ReadyForNext;
						ShowNextItem();
					}
				}

				break;
			// Advances once the accumulated time passes one second.
			case EState.TV:

				TVTimer += Time.deltaTime;

				if (TVTimer > 1.0f)
				{
					CurrentState = EState.ReadyForNext;
					ShowNextItem();
				}

				break;
			// Once the bubble has finished showing, the next call to ShowNextItem can advance.
			case EState.ShowingNewItem:

				if (ActorUI[(int)ActiveSide].Bubble.GetState() == UIShowHide.EState.Showing)
				{
					CurrentState = EState.ReadyForNext;
				}

				break;
			// Unloading waits for the visible panels to hide and, unless LeaveLetterboxed, for the
			// letterbox to be fully off.
			case EState.Outro:

				bool shown = true;

				for (int i = 0; i < 2; ++i)
				{
					if (ActorUI[i].Container.gameObject.activeSelf &&
					    ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Hidden)
					{
						shown = false;
					}
				}

				if (LetterBox.Instance && !LeaveLetterboxed && !LetterBox.Instance.IsFullyOff())
					shown = false;

				if (shown)
				{
					StartCoroutine(UnloadCharacters());
				}

				break;
		}

		// The lerp factor is deltaTime*20. At 60fps that is about 0.33, closing a third of the gap
		// each frame. Lerp clamps the factor to 1, so frames longer than 0.05s snap straight to
		// the target.
		if (CurrentState == EState.ShowingNewItem || CurrentState == EState.ReadyForNext)
		{
			for (int i = 0; i < 2; ++i)
			{
				var s = (ActiveSide == (ESide)i) ? ActorUI[i].ActiveScale : ActorUI[i].InactiveScale;
				if (ActorUI[i].Animator)
				{
					var target = ActorUI[i].Animator.transform.parent.parent;
					target.localScale = Vector3.Lerp(target.localScale, s, Time.deltaTime * ActiveScaleSpeed);
					var tint = ActiveSide == (ESide) i ? Color.white : InactiveTint;
					ActorUI[i].Tint = Color.Lerp(ActorUI[i].Tint, tint, Time.deltaTime * ActiveScaleSpeed);
				}
			}
		}

		// Talking is rebuilt every frame: only the active side talks, and only while the current
		// item is Dialogue.
		for (int i = 0; i < ActorUI.Length; ++i)
		{
			ActorUI[i].UpdatePos();
			ActorUI[i].Talking = false;

			if (CurrentItem >= 0 && ActiveSide == (ESide) i && CurrentItem < Items.Count &&
			    Items[CurrentItem].Type == Item.EType.Dialogue)
			{
				ActorUI[i].Talking = true;
			}
		}
	}

	void SetActiveSide(ESide active_side)
	{
		if (ActiveSide != active_side)
		{
			ActiveSide = active_side;
		}
	}

	/// <summary>
	/// Expects CurrentItem to index an item, because it hides that item's side's bubble. It starts
	/// hiding the visible panels and the letterbox, and the Outro branch of Update waits for them.
	/// </summary>
	[Inspect]
	public void Close()
	{
		ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();

		for (int i = 0; i < 2; ++i)
		{
			if (ActorUI[i].Container.gameObject.activeSelf)
			{
				ActorUI[i].CharacterShowHide.Hide();
			}
		}

		CurrentState = EState.Outro;

		if (LetterBox.Instance && !LeaveLetterboxed)
		{
			LetterBox.Instance.TurnOff(false);
		}

		if (NextButton)
		{
			NextButton.SetActive(false);
		}

		TapToContinue.SetActive(false);
	}

	/// <summary>
	/// True only when the next item is Dialogue and no later item is. For types [Dialogue, Emote,
	/// Dialogue, Leave], CurrentItem=1 gives true and CurrentItem=0 gives false.
	/// </summary>
	bool IsLastPieceOfDialogue()
	{
		int consider = CurrentItem + 1;

		if (consider < Items.Count && Items[consider].Type == Item.EType.Dialogue)
		{
			for (int i = consider + 1; i < Items.Count; ++i)
			{
				if (Items[i].Type == Item.EType.Dialogue)
				{
					return false;
				}
			}

			return true;
		}

		return false;
	}

	[Inspect]
	public void ShowNextItem()
	{
		if (CurrentState == EState.ReadyForNext)
		{
			// With the close button visible, the final item stays on screen until that button is
			// used.
			if (NextButton && NextButton.activeSelf && CurrentItem == Items.Count - 1)
			{
				return;
			}

			int next = CurrentItem + 1;

			if (IsLastPieceOfDialogue())
			{
				TapToContinue.SetActive(true);
				if (ActorUI[0].Arrows != null)
					ActorUI[0].Arrows.SetActive(false);

				if (ActorUI[1].Arrows != null)
					ActorUI[1].Arrows.SetActive(false);
			}

			// Skipped for index 0, which is shown straight from Intro.
			if (OnAdvance != null && next != 0)
			{
				OnAdvance(next);
			}

			if (SoundManager.Instance != null)
			{
				if (next < Items.Count && Items[next].Type == Item.EType.Dialogue)
					Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.SPEECH_BUBBLE);
			}

			// NextShot items show nothing. They advance the cutscene, hide the bubble in use, then
			// recurse, so a run of NextShots is passed in a single call.
			if (next < Items.Count && Items[next].Type == Item.EType.NextShot)
			{
				if (this.CutsceneInterface)
				{
					this.CutsceneInterface.NextShot();
				}

				if (CurrentItem >= 0 && Items[CurrentItem].Type != Item.EType.NextShot)
				{
					ActorUI[(int) Items[CurrentItem].Side].Bubble.Hide();
				}

				CurrentItem = next;

				ShowNextItem();

				return;
			}

			// The bubble animates out when the conversation ends, when the speaker changes or when
			// that speaker leaves. If the same speaker continues, it snaps to hidden so Show
			// replays from the start.
			if (CurrentItem >= 0)
			{
				if (next >= Items.Count)
				{
					ActorUI[(int) Items[CurrentItem].Side].Bubble.Hide();
				}
				else if (Items[CurrentItem].Side != Items[next].Side)
				{
					ActorUI[(int) Items[CurrentItem].Side].Bubble.Hide();
				}
				else if (Items[CurrentItem].Side == Items[next].Side && Items[next].Type == Item.EType.Leave)
				{
					ActorUI[(int) Items[CurrentItem].Side].Bubble.Hide();
				}
				else
				{
					ActorUI[(int) Items[CurrentItem].Side].Bubble.SetState(UIShowHide.EState.Hidden);
				}
			}

			if (next < Items.Count)
			{
				var item = Items[next];

				CurrentItem = next;
				if (item.Type != Item.EType.NextShot)
				{
					ActorUI[(int) item.Side].Set(item);
				}

				// Enter and Leave wait in WaitingForMovement for the panel animation. Other
				// non-emote items fill and show the bubble with localised text.
				if (item.Type == Item.EType.Enter)
				{
					SetActiveSide(item.Side);
					ActorUI[(int) item.Side].CharacterShowHide.Show();
					CurrentState = EState.WaitingForMovement;
				}
				else if (item.Type == Item.EType.Leave)
				{
					SetActiveSide(ESide.None);
					ActorUI[(int) item.Side].Bubble.Hide();
					ActorUI[(int) item.Side].CharacterShowHide.Hide();
					CurrentState = EState.WaitingForMovement;
				}
				else if (item.Type != Item.EType.Emote)
				{
					SetActiveSide(item.Side);
					ActorUI[(int) item.Side].Bubble.Show();
					ActorUI[(int) item.Side].MessageBody.text = item.BodyText.Localise();
					CurrentState = EState.ShowingNewItem;
				}

				if (NextButton && NextButton.activeSelf && CurrentItem == Items.Count - 1)
				{
					NextButton.GetComponent<UIShowHide>().Show();
				}

				if (AudioSource && item.Audio)
				{
					AudioSource.clip = item.Audio;
					AudioSource.Play();
				}

				// An emote is applied through Set and then followed straight away by the next
				// item, so it plays alongside that item.
				if (item.Type == Item.EType.Emote)
				{
					ShowNextItem();
				}
			}
			else if (!NextButton || !NextButton.activeSelf)
			{
				Close();
			}
		}
	}
}
