/*
 * Lets a hero collection item either be dragged into team slots or act as a handle for scrolling
 * its list. OnBeginDrag takes a lock shared through the team order window. OnDrag then adds up
 * movement until it exceeds one unit, and either picks the item up (for mostly upward movement, or
 * when there is no scroll panel) or hands the gesture to the enclosing ScrollRect. While picked
 * up, the visual content of a clone follows the pointer. SetToMousePosition raycasts for a slot to
 * snap to and updates the window's preview team, and Update animates the motion. OnEndDrag commits
 * the drop, removes the hero or sends the content back, destroys the clone and releases the lock.
 * A plain click toggles team membership.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class HeroTeamMemberDragDrop : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    /// <summary>
    /// The item on this object; its first child is the visual content that moves during a drag.
    /// </summary>
    HeroCollectionItem StaticCollectionItem;
    /// <summary>
    /// Created from the window's prefab on pickup and destroyed in OnEndDrag.
    /// </summary>
    HeroCollectionItem CloneCollectionItem;
    /// <summary>
    /// During a pickup, this is the clone's first child, reparented under the window. Otherwise it
    /// is the static item's first child, which Update eases back to local zero.
    /// </summary>
    RectTransform Content;
    /// <summary>
    /// The slot transform to snap to; null means the content follows the finger instead.
    /// </summary>
    Transform DropTarget;
    NewHeroTeamItem DropTeamItem;

    Archetype Archetype;

    Vector2 previous_pos;

    bool StartedDragging;    
    bool PickedUp;
    bool Scrolling;
    bool RemoveFromTeam;

    const float SnapSpeed = 20f;

    const float ReturnToDefaultSpeed = 20f;

    /// <summary>
    /// A follow factor that restarts at 0 on pickup and grows by 2 per second in Update, reaching
    /// full follow after half a second.
    /// </summary>
    float FingerStrength = 0f;

    Vector3 FingerPos;

    ScrollRect ScrollPanel;

    /// <summary>
    /// Pointer movement summed since the drag began; it decides between pickup and scrolling.
    /// </summary>
    Vector2 AccumulatedDelta;

    private void Awake()
    {
        StaticCollectionItem = gameObject.GetComponent<HeroCollectionItem>();
    }

    public void OnBeginDrag(PointerEventData data)
    {
        // The flag is shared by all items, so only one drag runs at a time. An item that returns
        // here never sets StartedDragging, so its OnEndDrag cannot release another item's lock.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember)
        {
            return;
        }

        Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember = true;

        if (!StartedDragging)
        {
            StartedDragging = true;
            AccumulatedDelta = Vector2.zero;
            PickedUp = false;
            Scrolling = false;
            if (StaticCollectionItem)
            {
                Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;
                // Cancels any return animation still in progress on the static content.
                Content.localPosition = Vector3.zero;
                Archetype = StaticCollectionItem.Archetype;
                if(StaticCollectionItem.transform.parent && StaticCollectionItem.transform.parent.parent)
                {
                    // The ScrollRect is expected on the item's grandparent.
                    ScrollPanel = StaticCollectionItem.transform.parent.parent.GetComponent<ScrollRect>();
                    if (ScrollPanel)
                    {
                        ScrollPanel.OnBeginDrag(data);
                    }
                }
            }
        }
    }

    private void PickUpItem(PointerEventData data)
    {
        Button button = GetComponent<Button>();

        // A non-interactable button leaves PickedUp false, so the next OnDrag makes the decision
        // again.
        if (button && button.interactable)
        {
            GameObject cloneObject = GameObject.Instantiate(Singleton<FrontEnd>.Instance.teamOrderWindow.CollectionItemPrefab);

            CloneCollectionItem = cloneObject.GetComponent<HeroCollectionItem>();

            CloneCollectionItem.Archetype = Archetype;

            // Content now refers to the clone's visual, while the static item's own content stays
            // in the list.
            Content = CloneCollectionItem.transform.GetChild(0) as RectTransform;

            CloneCollectionItem.transform.position = StaticCollectionItem.transform.position;

            Singleton<FrontEnd>.Instance.teamOrderWindow.DraggingTeamMember = Archetype;

            PickedUp = true;

            FingerStrength = 0f;

            DropTarget = null;

            // World position is kept while reparenting, so the visual does not jump before the
            // scale is reset.
            Content.transform.SetParent(Singleton<FrontEnd>.Instance.teamOrderWindow.transform, true);

            Content.localScale = Vector3.one;

            previous_pos = data.position;
            
            // Because FingerStrength is 0, this first call only records FingerPos and leaves the
            // content in place.
            SetToMousePosition(data);
            
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_GRAB);
        }
    }

    private void SetToMousePosition(PointerEventData data)
    {
        // Runs on every drag event while picked up, rebuilding the drop target, slot and remove
        // flag from scratch.
        if (CloneCollectionItem && Content && PickedUp)
        {
            previous_pos = data.position;
            var prevDropTeam = DropTeamItem;
            DropTarget = null;
            DropTeamItem = null;
            RemoveFromTeam = false;

            List<RaycastResult> results = new List<RaycastResult>();

            EventSystem.current.RaycastAll(data, results);

			foreach(var result in results)
			{
                if(result.gameObject == null)
                    continue;
                
				var component = result.gameObject.GetComponent<NewHeroTeamItem>();
                
                if(component)
				{
                    bool isItemValid = true;

                    // Dropping onto the slot the hero already occupies is not allowed.
                    if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(Archetype))
                    {
                        int teamIdx = Singleton<FrontEnd>.Instance.teamOrderWindow.GetTeamIndex(Archetype);
                        if (teamIdx == component.Index)
                        {
                            isItemValid = false;
                        }
                    }

                    float controlSize = 90f;

                    float dropSize = controlSize * 0.8f;

                    // The half-size of the hit square is 90 when the hero is already in the
                    // preview team and 72 otherwise. For a local point of (50, -80) the larger
                    // axis is 80, which passes at 90 but fails at 72.
                    float calcSize = Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewTeam.Contains(Archetype) ? controlSize : dropSize;
                    
                    // An empty slot is checked against its placeholder; otherwise an occupied slot
                    // is checked against its hero icon.
                    if (component.EmptyItems.activeSelf && isItemValid)
                    {
                        Vector2 pos = Vector2.zero;

                        bool insideBounds = false;

                        // check if the mouse is somewhere we can drop the item
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(component.EmptyItems.transform as RectTransform, data.position, data.pressEventCamera, out pos))
                        {                            
                            float dir = Mathf.Max(Mathf.Abs(pos.x), Mathf.Abs(pos.y));
                            if (dir < calcSize)
                            {
                                insideBounds = true;
                            }
                        }
                        
                        if (insideBounds)
                        {
                            // check that the hero isn't already in this slot
                            if (component.Archetype == null || component.Archetype.Id != Archetype.Id)
                            {
                                bool droppable = false;
                                // The placeholder object itself must be among the raycast hits,
                                // not just the slot component.
                                foreach (var res in results)
                                {
                                    if (res.gameObject == component.EmptyItems)
                                    {
                                        droppable = true;
                                    }
                                }

                                if (droppable)
                                {
                                    DropTarget = component.EmptyItems.transform;
                                    DropTeamItem = component;
                                }
                            }
                        }
                    }
                    else if (component.HeroDetails.Icon.gameObject.activeSelf) 
                    {
                        // Same square test as for empty slots, applied to an occupied slot's icon;
                        // there is no same-hero check here.
                        Vector2 pos = Vector2.zero;

                        bool insideBounds = false;

                        // check if the mouse is somewhere we can drop the item
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(component.HeroDetails.Icon.transform as RectTransform, data.position, data.pressEventCamera, out pos))
                        {
                            float dir = Mathf.Max(Mathf.Abs(pos.x), Mathf.Abs(pos.y));
                            if (dir < calcSize)
                            {
                                insideBounds = true;
                            }
                        }

                        if (insideBounds)
                        {
                            bool droppable = false;
                            foreach (var res in results)
                            {
                                if (res.gameObject == component.HeroDetails.Icon.gameObject)
                                {
                                    droppable = true;
                                }
                            }

                            if (droppable)
                            {
                                DropTarget = component.HeroDetails.Icon.gameObject.transform;
                                DropTeamItem = component;
                            }
                            
                        }
                    }
                }

                // Hovering over the first child of the collection panel marks the hero for removal
                // if the drag ends there.
                if (result.gameObject == Singleton<FrontEnd>.Instance.teamOrderWindow.CollectionPanel.transform.GetChild(0).gameObject)
                {
                    RemoveFromTeam = true;
                }
			}

            // preview team changed
            if (prevDropTeam != DropTeamItem)
            {
                // reset the preview team
                Singleton<FrontEnd>.Instance.teamOrderWindow.ResetPreviewTeam();

                // The preview is rebuilt only when the hovered slot changes. A filled slot always
                // gets space made. The hero is also dropped in only when it is not already in the
                // team and the team is not complete. An empty slot receives the hero directly.
                if (DropTeamItem)
                {
                    if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(DropTeamItem.Index))
                    {
                        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(Archetype))
                        {
                            Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                        }
                        else if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
                        {
                            Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);

                            Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                        }
                        else
                        {
                            Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                        }
                    }
                    else
                    {
                        Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                    }
                }
            }

            // The content is moved only when not snapped; FingerPos is kept so that Update can
            // keep easing toward it between events.
            if (DropTarget == null)
            {
                Vector3 pos;

                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(Content, data.position, data.pressEventCamera, out pos))
                {
                    FingerPos = pos;
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
        }
    }

    void Update()
    {
        if (Content)
        {
            if (PickedUp && CloneCollectionItem && StartedDragging)
            {
                if (DropTarget)
                {
                    // Subtracting the clone icon's local offset, scaled by the canvas scale, lines
                    // the icon up with the target rather than the content's pivot.
                    var fePanel = (Singleton<FrontEnd>.Instance.FrontEndCanvas).transform as RectTransform;
                    Vector3 offset = CloneCollectionItem.Icon.transform.localPosition;
                    offset.x *= fePanel.localScale.x;
                    offset.y *= fePanel.localScale.y;
                    Content.position = DropTarget.position - offset;
                }
                else
                {
                    // This ramps the follow strength from 0 to 1, so the content catches up with
                    // the finger gradually after pickup or after leaving a slot.
                    FingerStrength += Time.deltaTime * 2f;
                    FingerStrength = Mathf.Clamp01(FingerStrength);
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
            else
            {
                // This also returns the static content after a cancelled drop, which OnEndDrag
                // places at the clone's last position.
                Content.localPosition = Vector3.Lerp(Content.localPosition, Vector3.zero, Time.deltaTime * ReturnToDefaultSpeed);
            }
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            if (PickedUp)
            {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_DROP);

                PickedUp = false;
                // The clone's content is kept here because Content may be pointed back at the
                // static item below.
                RectTransform cloneContent = Content;
            
                // find new team position
                if (DropTeamItem)
                {
                    // The hero is dropped into the slot again before the preview team is
                    // committed.
                    Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                    
                    Singleton<FrontEnd>.Instance.teamOrderWindow.CommitPreviewTeam();
                }
                else
                {
                    Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;

                    if(RemoveFromTeam)
                    {
                        Singleton<FrontEnd>.Instance.teamOrderWindow.RemoveArchetypeFromTeam(Archetype);
                        
                        Singleton<FrontEnd>.Instance.teamOrderWindow.CommitPreviewTeam();
                        Content.localPosition = Vector3.zero;
                    }
                    else
                    {
                        Content.position = cloneContent.position;
                    }
                }
            
                // The clone's content was reparented away from the clone, so each has to be
                // destroyed separately.
                Destroy(cloneContent.gameObject);
                Destroy(CloneCollectionItem.gameObject);
            }
            else if (Scrolling && ScrollPanel)
            {
                ScrollPanel.OnEndDrag(data);
            }

            // This reset runs for pickups and scrolls alike.
            Singleton<FrontEnd>.Instance.teamOrderWindow.DraggingTeamMember = null;
            StartedDragging = false;
            Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember = false;
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            if (PickedUp)
            {
                SetToMousePosition(data);
            }
            else if (Scrolling)
            {
                if (ScrollPanel)
                {
                    ScrollPanel.OnDrag(data);
                }
            }
            else
            {
                AccumulatedDelta += data.delta;
                if (AccumulatedDelta.magnitude > 1f)
                {
                    // The angle is measured from straight up, in the range 0 to 180. For example,
                    // a delta of (0.5, 2) gives about 14°, which picks up; (2, 0) gives 90°, which
                    // scrolls. A delta of (0, -2) gives 180°, which does neither, so the next
                    // event decides again.
                    Vector2 direction = new Vector2(0, 1);

                    float angle = Mathf.Abs(Vector2.Angle(direction, AccumulatedDelta));

                    bool canPickUp = true;

                    if (Singleton<FrontEnd>.Instance.teamOrderWindow)
                    {
                        // Pickup is refused in preview mode or when the window does not allow this
                        // hero; mostly upward movement then falls through to scrolling.
                        canPickUp = Singleton<FrontEnd>.Instance.teamOrderWindow.CanPickUp(Archetype) && !Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewMode;
                    }

                    if ((angle < 45 || ScrollPanel == null) && canPickUp)
                    {
                        PickUpItem(data);
                    }
                    else if (angle < 135)
                    {
                        Scrolling = true;
                        if (ScrollPanel)
                        {
                            ScrollPanel.OnBeginDrag(data);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// This handler and the pointer handlers below have empty bodies.
    /// </summary>
    public void OnDrop(PointerEventData data)
    {

    }

    public void OnPointerEnter(PointerEventData data)
    {

    }

    public void OnPointerExit(PointerEventData data)
    {

    }
    
    public void OnPointerDown(PointerEventData data)
    {

    }

    public void OnPointerUp(PointerEventData data)
    {
        
    }
    
    /// <summary>
    /// Ignored in preview mode or during a drag. A click removes a team member, or adds the hero
    /// only if the team is not yet complete.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if(Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewMode)
        {
            return;
        }

        if (StaticCollectionItem && !StartedDragging )
        {
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

            if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(StaticCollectionItem.Archetype))
            {
                Singleton<FrontEnd>.Instance.teamOrderWindow.RemoveArchetypeFromTeam(StaticCollectionItem.Archetype);
            }
            else if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
            {
                Singleton<FrontEnd>.Instance.teamOrderWindow.AddArchetypeToTeam(StaticCollectionItem.Archetype);
            }
        }
    }
}
