/*
 * Drags a card in deck management onto a small card slot. On drag start the card is lifted into
 * the drag container with its level/XP hidden, and its child canvas group stops blocking raycasts
 * so the drop can see what lies beneath it. On drag end the card is always put back where it was,
 * and if a slot was hit and DropAction is set, DropAction receives the dragged object and the
 * slot.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CardButtonNewDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	private Transform previousParent;
	private Vector3 previousPosition;
	private System.Action<GameObject, GameObject> dropAction;
	public System.Action<GameObject, GameObject> DropAction { get { return dropAction; } set { dropAction = value; } }

	public void OnBeginDrag(PointerEventData data)
	{
		previousParent = transform.parent;
		previousPosition = transform.position;

		CardButtonNew cardButtonNew = GetComponent<CardButtonNew>();
		cardButtonNew.levelAndXP.SetActive(false);
		GameObject particleEffectObject = cardButtonNew.CreateParticleEffect("Tap", false, true);
		ParticleSystem particleSystem = particleEffectObject.GetComponent<ParticleSystem>();
		particleSystem.Play();

		transform.SetParent(HeroManagementUI.Instance.deckManagement.cardDragContainer, false);

		CanvasGroup childCanvasGroup = GetComponentInChildren<CanvasGroup>();
		if (childCanvasGroup)
		{
			// Without this, the dragged card itself would be the topmost raycast hit and hide the
			// slot under it.
			childCanvasGroup.blocksRaycasts = false;
		}

		SetToMousePosition(data);
	}

	private void SetToMousePosition(PointerEventData data)
	{
		RectTransform rectTransform = transform.GetComponent<RectTransform>();

		Vector3 global_mouse_pos;

		if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rectTransform, data.position, data.pressEventCamera, out global_mouse_pos))
		{
			rectTransform.position = global_mouse_pos;
		}
	}

	public void OnDrag(PointerEventData data)
	{
		if (HeroManagementUI.Instance != null && HeroManagementUI.Instance.deckManagement != null)
		{
			// The deck screen is flagged for the whole drag and unflagged at its end.
			HeroManagementUI.Instance.deckManagement.CardWasDragged = true;
		}
		SetToMousePosition(data);
	}

	public void OnEndDrag(PointerEventData data)
	{
		if (HeroManagementUI.Instance != null && HeroManagementUI.Instance.deckManagement != null)
		{
			HeroManagementUI.Instance.deckManagement.CardWasDragged = false;
		}
		var results = new System.Collections.Generic.List<RaycastResult>();
		EventSystem.current.RaycastAll(data, results);

		GameObject placeholder = null;
		CardButtonNew oldCardButtonNew = GetComponent<CardButtonNew>();

		// When several CardButtonSmall parents are hit, the last match in the results wins.
		foreach (var result in results)
		{
			if (result.gameObject.GetComponentInParent<CardButtonSmall>())
			{
				placeholder = result.gameObject.GetComponentInParent<CardButtonSmall>().gameObject;
			}
		}
		
		CanvasGroup childCanvasGroup = GetComponentInChildren<CanvasGroup>();
		if (childCanvasGroup)
		{
			childCanvasGroup.blocksRaycasts = true;
		}

		// The card is restored before any drop handling, so it returns to its place even when
		// onboarding vetoes the drop.
		transform.SetParent(previousParent, false);
		transform.position = previousPosition;

		oldCardButtonNew.levelAndXP.SetActive(true);
		oldCardButtonNew.ShutdownParticleEffect("Tap", true);

		if (placeholder != null && dropAction != null)
		{
			Onboarding.BHH_EquipCard onboardStep = Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BHH_EquipCard>();
			if (onboardStep)
			{
				CardButtonSmall smallButton = placeholder.GetComponent<CardButtonSmall>();
				// While the equip-card onboarding step is active, only its designated slot accepts
				// the drop. Any other slot returns early without calling DropAction.
				if (!onboardStep.IsCardToReplace(smallButton.Card))
				{
					return;
				}
			}

			if (oldCardButtonNew)
			{
				SoundManager.Instance.PlaySound(SoundManager.ESound.CARD_DROP);
			}

			dropAction(data.pointerDrag, placeholder);
		}
	}
}
