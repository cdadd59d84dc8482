/*
 * Lets the player drag a card from a combatant's hand onto a combatant in the 3D scene to play it.
 * OnBeginDrag claims the owner's single dragged-card slot, lifts the card under the owner's card
 * UI and shows a group targeting effect at the average position of valid targets. Each OnDrag
 * moves the card and raycasts the scene, and SetTarget rebuilds the health previews, info items
 * and effects whenever the hovered valid combatant changes. OnEndDrag either hands the card to its
 * owner or returns it to its old parent, then clears targeting. The pointer down and up handlers
 * open the card info box on a plain tap, and Dragged suppresses that tap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Onboarding;

public class CardButtonMovement : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
	/// <summary>
	/// Set to this object only once a drag has really begun with a ready owner. Update,
	/// SetToMousePosition and OnEndDrag treat a non-null value as "drag in progress".
	/// </summary>
	private GameObject group;
	/// <summary>
	/// The card's parent before it was lifted. It is restored when the card is dropped with no
	/// target.
	/// </summary>
	private Transform CachedParent;
	private Vector2 movement;
	private Vector2 previous_pos;
	private Vector3 GroupTargetPos;
	private Vector3 FingerPos;
	/// <summary>
	/// Where the press landed inside the card, scaled by the main canvas scale. It shifts the
	/// card's front so the card does not jump under the finger, and Update eases it back to zero.
	/// </summary>
	private Vector2 FingerOffset;
	/// <summary>
	/// When false, the card stays in place and Update spawns a targeting line from the card to
	/// FingerPos instead.
	/// </summary>
	private bool MoveCard = true;
	public float Decay = 0.85f;
	public float MovementToRotation = 0.01f;
	public float MaxAngle = 1.2566371f;
	private CombatantUI Target;
	private List<Combatant> CurrentTargets;
	private Combatant Combatant;
	private Card Card;
	private List<InfoItemTargeting> TargetInfo;
	public float NoTargetZ;
	public float TargetZ;
	private ParticleTargetHoming TargetingParticles;
	private Transform TargetTransform;
	private GameObject TargetGroupEffect;
	private List<GameObject> TargetIndividualEffects;
	private Targeting PrimaryTargetingEffect;
	/// <summary>
	/// Set when a drag begins or when the card already shown in the info box is pressed, so that
	/// OnPointerUp does not open the info box.
	/// </summary>
	private bool Dragged = false;
	private GameObject TapEffect;

	public void OnBeginDrag(PointerEventData data)
	{
		// This list is kept across drags, while the target lists below are rebuilt for every drag.
		if (TargetIndividualEffects == null)
		{
			TargetIndividualEffects = new List<GameObject>();
		}

		TargetInfo = new List<InfoItemTargeting>();
		CurrentTargets = new List<Combatant>();

		if (ActionDebugger.IsActive())
		{
			ActionDebugger.Instance.CreateCardInstance();
		}

		CardButtonNew button = gameObject.GetComponent<CardButtonNew>();
		Button normalButton = gameObject.GetComponent<Button>();
		if (button && button.Card && button.Card.Owner && normalButton && normalButton.interactable && !button.DisableDrag)
		{
			Card = button.Card;
			Combatant = button.Card.Owner;

			// Only one card per owner can be held at a time. A second card's drag is ignored while
			// DraggedCard is set.
			if (Combatant.CardUI == null || Combatant.CardUI.DraggedCard == null)
			{
				Dragged = true;

				if (Combatant.CardUI)
				{
					Combatant.CardUI.DraggedCard = Card;
				}

				if (InfoBoxUI.Instance)
				{
					InfoBoxUI.Instance.Close();
				}

				button.CreateParticleEffect("Tap", false, false);

				// If the owner is not ready, the slot is claimed but group stays null, so the card
				// never moves and OnEndDrag only releases the slot.
				if (Game.Instance.IsCombatantReadyToPlayCard(Combatant) || ActionDebugger.IsActive())
				{
					if (Game.Instance.GameManager)
					{
						Game.Instance.GameManager.PreviewCardTiming(Combatant);
					}
					
					Combatant.SetPlayerTurnInfoVisible(false);

					group = this.gameObject;

					if (Game.Instance)
					{
						CachedParent = group.transform.parent;
	
						if (!ActionDebugger.IsActive())
						{
							group.transform.SetParent(Combatant.CardUI.transform, true);
						}
					}

					movement = Vector2.zero;
					previous_pos = data.position;

					FingerOffset = Vector2.zero;

					RectTransform ContainerRect = button.transform as RectTransform;
					RectTransform ScaleRect = Game.Instance.MainCanvas.transform as RectTransform;
					// For example, a press 40 units right of the pivot on a canvas scaled by 0.5
					// gives an offset x of 20.
					if (RectTransformUtility.ScreenPointToLocalPointInRectangle(ContainerRect, data.position, data.pressEventCamera, out FingerOffset))
					{
						FingerOffset = new Vector2(FingerOffset.x * ScaleRect.localScale.x, FingerOffset.y * ScaleRect.localScale.y);
					}

					SetToMousePosition(data);

					Target = null;

					PrimaryTargetingEffect = button.Card.GetPrimaryEffect();
					if (PrimaryTargetingEffect)
					{
						List<Combatant> Targets = PrimaryTargetingEffect.GetPotentialCombatantTargets(Combatant);
						// Attacks and debuffs drop enemies the game forbids targeting, so the
						// group marker only averages targets that can really be hit.
						if (Card.CardType == Card.ECardType.Attack || Card.CardType == Card.ECardType.DeBuff)
						{
							Targets.RemoveAll(x => !Game.Instance.CanEnemyBeTargeted(Card.Owner, x));
						}

						// Averages the performers' positions. Targets at (0,0,0) and (4,2,0) give
						// (2,1,0). With no targets, no group effect is placed.
						GroupTargetPos = Vector3.zero;
						foreach (Combatant C in Targets)
						{
							GroupTargetPos += C.Performer.transform.position;
						}
						if (Targets.Count > 0)
						{
							GroupTargetPos /= Targets.Count;
							TargetGroup(GroupTargetPos);
						}
					}
					else
					{
						Debug.LogError("Card does not have any targeting effects! " + Card.Title);
					}
				}
			}

		}
	}

	/// <summary>
	/// Replaces any per-target effects with the single group marker. The marker is created once
	/// from the prefab for the card type and is only moved on later calls.
	/// </summary>
	private void TargetGroup(Vector3 pos)
	{
		foreach (GameObject effect in TargetIndividualEffects)
		{
			ShutdownEffect(effect);
		}
		TargetIndividualEffects.Clear();

		if (!TargetGroupEffect && Game.Instance && Game.Instance.TargetGroupPrefabs[(int)Card.CardType])
		{
			GameObject prefab = Game.Instance.TargetGroupPrefabs[(int)Card.CardType];
			TargetGroupEffect = GameObject.Instantiate(prefab);
		}

		if (TargetGroupEffect)
		{
			TargetGroupEffect.transform.position = pos;
		}
	}

	private void TargetIndividuals(List<Combatant> targets)
	{
		// In multi or random mode the whole side is targeted, so moving between its members keeps
		// the existing effects instead of rebuilding them.
		if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi || PrimaryTargetingEffect.IsRandom())
		{
			if (TargetIndividualEffects.Count > 0)
			{
				return;
			}
		}

		// Get rid of Old Effects
		foreach (GameObject effect in TargetIndividualEffects)
		{
			ShutdownEffect(effect);
		}
		TargetIndividualEffects.Clear();

		if (TargetGroupEffect && Game.Instance.ClearGroupTargetWhenIndividualTargeted)
		{
			// Shutdown the particle system once the Card is moved onto a target
			ShutdownEffect(TargetGroupEffect);
				TargetGroupEffect = null;
		}
	}

	private void ClearTargeting()
	{
		foreach (GameObject effect in TargetIndividualEffects)
		{
			ShutdownEffect(effect);
		}
		TargetIndividualEffects.Clear();

		ShutdownEffect(TargetGroupEffect);
		TargetGroupEffect = null;
	}

	/// <summary>
	/// Gives a particle effect with an auto-destroy component the chance to wind down on its own.
	/// Any other object is destroyed at once. A null or destroyed object is ignored.
	/// </summary>
	public static void ShutdownEffect(GameObject effect)
	{
		if (effect)
		{
			ParticleSystemAutoDestroy autoDestroy = effect.GetComponent<ParticleSystemAutoDestroy>();
			if (autoDestroy)
			{
				autoDestroy.ShutDown();
			}
			else
			{
				Destroy(effect);
			}
		}
	}

	private void SetToMousePosition(PointerEventData data)
	{
		if (group)
		{
			// Accumulates pointer travel scaled by MovementToRotation. A 100-pixel move at 0.01
			// adds 1.
			movement += (data.position - previous_pos) * MovementToRotation;
			previous_pos = data.position;

			RectTransform group_rect = group.GetComponent<RectTransform>();

			Vector3 global_mouse_pos;

			// The pointer is projected onto the card's plane. FingerPos is recorded even when the
			// card does not move, because the targeting line ends there.
			if (RectTransformUtility.ScreenPointToWorldPointInRectangle(group_rect, data.position, data.pressEventCamera, out global_mouse_pos))
			{
				FingerPos = global_mouse_pos;
				if (MoveCard)
				{
					group_rect.position = global_mouse_pos;
					group_rect.GetChild(0).localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0);
				}
			}

			CombatantUI start_focus = null;

			// Casts up to 1000 units from the main camera. Only a performer whose combatant passes
			// the primary effect's IsValidTarget becomes the focus; anything else leaves it null.
			Ray ray = Camera.main.ScreenPointToRay(data.position);
			RaycastHit hitInfo;
			if (Physics.Raycast(ray, out hitInfo, 1000) && hitInfo.collider)
			{
				Performer p = hitInfo.collider.GetComponentInChildren<Performer>();
				if (p != null && p.Combatant)
				{
					CombatantUI UI = p.Combatant.UI;
					if (PrimaryTargetingEffect != null && UI && UI.Combatant && PrimaryTargetingEffect.IsValidTarget(Combatant, UI.Combatant))
					{
						start_focus = UI;
					}
				}
			}

			// Potentially changed which combatant the card is focused on
			// Clean everything up
			if (Target != start_focus)
			{
				SetTarget(start_focus);
			}
		}
	}

	/// <summary>
	/// Undoes the previous target's health previews and info items, then either previews the new
	/// target or falls back to the group marker when new_target is null.
	/// </summary>
	private void SetTarget(CombatantUI new_target)
	{		
		// New target could be null
		Target = new_target;

		if (CurrentTargets != null)
		{
			// Clear out Old targeting info
			foreach (Combatant C in CurrentTargets)
			{
				// Clear out target previews
				HealthComponent H = C.GetComponent<HealthComponent>();
				if (H)
				{
					H.PreviewHealthDelta = 0;
				}
				Game.Instance.ClearTargetingForCombatant(Card.Owner);
			}
		}

		// Clear Out Info Boxes
		foreach (InfoItemTargeting item in TargetInfo)
		{
			Game.Instance.InfoPanel.RemoveItem(item);
		}
		TargetInfo.Clear();

		if (Target)
		{
			CurrentTargets = new List<Combatant>();

			// Multi and random cards preview every ally of the hovered combatant's faction that
			// has a performer.
			if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi || PrimaryTargetingEffect.IsRandom())
			{
				// If Multitarget Card, efficiently preview all the targets
				List<Combatant> targets = Game.Instance.GetAllies(Target.Combatant.Faction);
				foreach (Combatant target in targets)
				{
					if (target && target.Performer)
					{
						CurrentTargets.Add(target);
					}
				}
			}
			else
			{
				CurrentTargets.Add(Target.Combatant);
			}

			TargetIndividuals(CurrentTargets);

			// Set the Current target on the card
			Card.Owner.TargetCombatant = Target.Combatant;
			Game.Instance.ShowTargetingForCombatant(Card.Owner, true, Card);
		}
		else
		{
			TargetGroup(GroupTargetPos);
		}
	}

	void Update()
	{
		if (group)
		{
			// The easing factor is deltaTime × 10. At 60 fps that is about 0.17, so roughly a
			// sixth of the remaining offset disappears each frame.
			FingerOffset = Vector3.Lerp(FingerOffset, Vector3.zero, Time.deltaTime * 10);

			RectTransform group_rect = group.GetComponent<RectTransform>();
			group_rect.GetComponent<CardButtonNew>().Front.transform.localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0);

			// Particle System
			if (!MoveCard && TargetingParticles == null)
			{
				GameObject part = GameObject.Instantiate(Game.Instance.TargetingLinePrefab);
				TargetingParticles = part.GetComponent<ParticleTargetHoming>();
				if (TargetingParticles)
				{
					Vector3 start = group.transform.position;
					Vector3 end = FingerPos;
					start.z = 0;
					end.z = 0;
					TargetingParticles.Launch(start, end);
				}
			}

			Vector3 targetScale = Vector3.one;
			float lerpSpeed = 7.0f;
			// The card eases to half size while over a valid target and back to full size
			// otherwise.
			if (Target)
			{
				targetScale = targetScale * 0.5f;
				lerpSpeed = 7.0f;
			}

			group.transform.localScale = Vector3.Lerp(group.transform.localScale, targetScale, Time.deltaTime * lerpSpeed);

		}
	}

	public void OnEndDrag(PointerEventData data)
	{
		if (group)
		{
			CardButtonNew button = group.GetComponent<CardButtonNew>();

			if (button)
			{
				if (Target)
				{
					AudioSource.PlayClipAtPoint(button.DropSound, button.transform.position);

					if (button.Card && button.Card.Owner)
					{
						button.Card.Owner.TargetCombatant = Target.Combatant;
						Combatant owner = button.Card.Owner;

						if (ActionDebugger.IsActive())
						{
							ActionDebugger.Instance.CastCard();
						}
						else
						{
							// The card is handed to its owner by message; the debugger path casts
							// it instead.
							button.Card.Owner.SendMessage("UseCard", button.Card);
						}

						// Random Selection Might need us to retarget after we know which combatant is being hit
						if (PrimaryTargetingEffect && PrimaryTargetingEffect.IsRandom())
						{
							Game.Instance.ShowTargetingForCombatant(Card.Owner, false, null);

							List<GameObject> cachedTargets = PrimaryTargetingEffect.GetCachedTargets();
							if (cachedTargets != null && cachedTargets.Count == 1)
							{
								Combatant target = cachedTargets[0].GetComponent<Combatant>();
								if (target)
								{
									owner.TargetCombatant = target;
								}
							}
						}
					}
					else if (ActionDebugger.IsActive())
					{
						ActionDebugger.Instance.CancelCast();
					}

					if (Game.Instance.TimeLineUI)
					{
						Game.Instance.TimeLineUI.FinalisePreview(Combatant);
					}
				}
				else
				{
					button.Card.Owner.TargetCombatant = null;
					group.transform.SetParent(CachedParent, true);

					if (ActionDebugger.IsActive())
					{
						ActionDebugger.Instance.CancelCast();
					}

					if (Game.Instance.TimeLineUI)
					{
						Game.Instance.TimeLineUI.CancelPreview(Combatant);
					}
				}
			}
			
			// SetTarget(null) clears the previews but places the group marker again, so
			// ClearTargeting must follow to remove it.
			SetTarget(null);

			Combatant.SetPlayerTurnInfoVisible(true);

			ClearTargeting();

			if (Combatant.CardUI)
			{
				Combatant.CardUI.DraggedCard = null;
			}
		}
		else if (Combatant && Combatant.CardUI && Combatant.CardUI.DraggedCard == Card)
		{
			// A card pressed before its owner was ready was never lifted, so the end of its drag
			// lets go of it here.
			Combatant.CardUI.DraggedCard = null;
		}
		// Ending the drag here stops Update from moving or scaling the card.
		group = null;
	}

	public void OnDrag(PointerEventData data)
	{
		SetToMousePosition(data);
	}

	public void OnDrop(PointerEventData data)
	{
	}

	public void OnPointerEnter(PointerEventData data)
	{
	}

	public void OnPointerExit(PointerEventData data)
	{
	}

	/// <summary>
	/// Pressing the card already shown in the info box only marks it, so the following pointer-up
	/// does not reopen the box. Otherwise the box opens immediately on press.
	/// </summary>
	public void OnPointerDown(PointerEventData data)
	{
		CardButtonNew button = gameObject.GetComponent<CardButtonNew>();
		Button normalButton = gameObject.GetComponent<Button>();
		if (button && button.Card && button.Card.Owner && normalButton && normalButton.interactable && InfoBoxUI.Instance)
		{
			if (InfoBoxUI.Instance.InfoCard == button.Card)
			{
				Dragged = true;
			}
			else if (button.Card.Owner.CardUI)
			{
				button.CreateParticleEffect("Tap", false, true);
				InfoBoxUI.Show(button.Card);
			}
		}
		
	}

	/// <summary>
	/// A tap opens the info box only when no box exists and the "CanTapCard" onboarding step is
	/// complete. Dragged is reset after every release.
	/// </summary>
	public void OnPointerUp(PointerEventData data)
	{
		if (!Dragged)
		{
			CardButtonNew button = gameObject.GetComponent<CardButtonNew>();
			Button normalButton = gameObject.GetComponent<Button>();

			// Tutorial - Don't open card box until ready to accept drags
			if (button && button.Card && button.Card.Owner && normalButton && normalButton.interactable && InfoBoxUI.Instance == null && OnboardingManager.Instance.HasCompleted("CanTapCard"))
			{
				if (button.Card.Owner.CardUI)
				{
					button.CreateParticleEffect("Tap", false, true);
					InfoBoxUI.Show(button.Card);
					OnboardingManager.Instance.SendEvent("TapCard");
				}
			}
		}

		Dragged = false;
	}

	public void OnPointerClick(PointerEventData eventData)
	{
	}
}
