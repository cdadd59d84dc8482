/*
 * Lets a card button in a scroll list either scroll the list or be dragged onto another card. Each
 * drag starts out forwarded to the parent ScrollRect; once the pointer has moved more than 10
 * units, mostly up or down, a copy of the card is picked up and follows the pointer while the
 * original is hidden. Dropping on another enabled card calls DropAction with the dragged object
 * and the target.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class CardButtonDragAndDrop : MonoBehaviour
	, IDropHandler
	, IPointerEnterHandler
	, IPointerExitHandler
	, IDragHandler
	, IBeginDragHandler
	, IEndDragHandler
{
	private GameObject clone;
	Vector2 accumulatedDelta;
	/// <summary>
	/// Found again at the start of every drag; while no card is held, drag events are passed to it.
	/// </summary>
	ScrollRect ScrollPanel;

	private Action<GameObject, GameObject> dropAction;
	public Action<GameObject, GameObject> DropAction
	{
		get
		{
			return this.dropAction;
		}
		set
		{
			this.dropAction = value;
		}
	}

	private bool DraggingCard;
	private bool disableDragging;

	public void OnBeginDrag(PointerEventData data)
	{
		DraggingCard = false;
		disableDragging = false;
		accumulatedDelta = Vector2.zero;
		  
		// Passing the start of the drag on lets the list scroll if the gesture never becomes a
		// card drag.
		ScrollPanel = GetComponentInParent<ScrollRect>();
		if (ScrollPanel)
		{
			ScrollPanel.OnBeginDrag(data);
		}
		if(Singleton<CardManagement>.Instance != null)
		{
			Singleton<CardManagement>.Instance.CardWasScrolled = false;
		}
	}

	void PickUpCard(PointerEventData data)
	{
		CardButtonNew card = GetComponent<CardButtonNew>();
		card.levelAndXP.SetActive(false);

		clone = (GameObject)GameObject.Instantiate(this.gameObject); 
		// The delegate is not a serialized field, so Instantiate does not copy it; it is set on
		// the clone by hand.
		clone.GetComponent<CardButtonDragAndDrop>().DropAction = this.DropAction;

		clone.transform.SetParent(Singleton<CardManagement>.Instance.transform, false);
		clone.transform.SetAsLastSibling();
		clone.GetComponent<CardButtonNew>().CreateParticleEffect("Tap", false, true);
		// The original stays in place but is hidden while the clone moves; OnEndDrag brings it
		// back.
		card.DesiredCardAlpha = 0.0f;
		SetToMousePosition(data);

		UIPulse up = clone.GetComponent<UIPulse>();
		if(up != null)
			up.enabled = false;
	}

	void SetToMousePosition(PointerEventData data)
	{
		RectTransform rt = clone.transform.GetComponent<RectTransform>();
		Vector3 pos = new Vector3();

		// move to clicked position
		if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, data.position, data.pressEventCamera, out pos))
		{
			rt.position = pos;
		}
	}

	public void OnEndDrag(PointerEventData data)
	{
		// When a card was held, the clone is removed and the original shown again; otherwise the
		// end of the drag goes to the scroll list.
		if (DraggingCard)
		{
			if (Singleton<CardManagement>.Instance != null)
			{
				Singleton<CardManagement>.Instance.CardWasScrolled = false;
			}
		
			GameObject.Destroy (clone);
			CardButtonNew card = this.GetComponent<CardButtonNew> ();
			card.DesiredCardAlpha = 1.0f;
			card.levelAndXP.SetActive(true);
        }
        else if (ScrollPanel)
		{
			ScrollPanel.OnEndDrag(data);
		}
	}

	public void OnDrag(PointerEventData data)
	{
		accumulatedDelta += data.delta;

		Vector2 upVector = new Vector2(0, 1.0f);
		int angleThreshold = 60;
		int dragThreshold = 10; // value where we decide to try to detect a dragdirection
		// Vector2.Angle returns 0 to 180, so this is the angle of this frame's movement from
		// straight up.
		float angle = Mathf.Abs(Vector2.Angle(upVector, data.delta));
		int scrollThreshold = dragThreshold; // value where we decide we are scrolling
		if (Singleton<CardManagement>.Instance != null)
		{
			if (accumulatedDelta.magnitude > scrollThreshold)
			{
				Singleton<CardManagement>.Instance.CardWasScrolled = true;
			}
		}
	  
		if (accumulatedDelta.magnitude > dragThreshold)
		{
			if (angle >= angleThreshold)
			{
				// After 10 units of total movement, a frame that moves between 60 and 120 degrees
				// from vertical, roughly sideways, blocks pickup for the rest of the drag, so the
				// gesture stays a scroll.
				if (angle >= 180 + angleThreshold || angle <= 180 - angleThreshold)
				{
					disableDragging = true;
				}
			}	
		}
		
		if (DraggingCard)
		{
			SetToMousePosition(data);
		}
		else
		{
			if (!disableDragging && accumulatedDelta.magnitude > dragThreshold)
			{
				DraggingCard = true;
				PickUpCard(data);
				// Called again so the card now being dragged moves to the pointer in the same
				// frame it was picked up.
				OnDrag(data);
			}
			else if (ScrollPanel)
			{
				ScrollPanel.OnDrag(data);
			}
		}
	}

	public void OnDrop(PointerEventData data)
	{
		List<RaycastResult> Cards = new List<RaycastResult> ();
		EventSystem.current.RaycastAll (data, Cards);

		GameObject cardlandingspot = null;
		foreach(RaycastResult rr in Cards)
		{
			// The hit object's great-grandparent counts as the landing card only when it is
			// neither this card nor the dragged object and has both card components.
			if(rr.gameObject != null &&
				rr.gameObject.transform.parent != null &&
				rr.gameObject.transform.parent.parent != null &&
				rr.gameObject.transform.parent.parent.parent != null &&
				rr.gameObject.transform.parent.parent.parent.gameObject != this.gameObject &&
				rr.gameObject.transform.parent.parent.parent.gameObject != data.pointerDrag &&
				rr.gameObject.transform.parent.parent.parent.GetComponent<CardButtonNew>() != null &&
				rr.gameObject.transform.parent.parent.parent.GetComponent<CardButtonDragAndDrop>() != null)
			{
				cardlandingspot = rr.gameObject.transform.parent.parent.parent.gameObject;
				if (cardlandingspot.GetComponent<CardButtonDragAndDrop>() == null || !cardlandingspot.GetComponent<CardButtonDragAndDrop>().enabled)
				{
					cardlandingspot = null;
				}
				break;
			}
		}

		if(cardlandingspot != null)
		{
			if (DropAction != null)
			{
				CardButtonNew card = cardlandingspot.GetComponent<CardButtonNew>();
				if (card)
				{
					AudioSource.PlayClipAtPoint(card.DropSound, card.transform.position);
				}
				DropAction(data.pointerDrag, cardlandingspot);
			}
		}
	}

	public void OnPointerEnter(PointerEventData data)
	{
	}

	public void OnPointerExit(PointerEventData data)
	{
	}
}
