/*
 * Represents one turn's row in a timeline. It holds the icons acting that turn, keeps them sorted,
 * eases its height toward the icon count, and places each icon vertically around Container.
 * AddIcon and RemoveIcon keep each icon's CurrentTurn in step with the list and re-sort it. Awake
 * creates the Icons list, so it must run before any icon is added.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class TimeLineTurn : MonoBehaviour
{
    public RectTransform Container;
    public RectTransform rt;
    public RectTransform highlight;

    /// <summary>
    /// Height of a row with one icon or none, plus the extra height and spacing for each further
    /// icon.
    /// </summary>
    public const float EmptyHeight = 160;
    public const float HeightPerIcon = 115;

    int turnIndex;
    public int TurnIndex
    {
        get
        {
            return turnIndex;
        }
        set
        {
            turnIndex = value;
            TurnIndexText.text = turnIndex.ToString();
        }
    }
    public TextMeshProUGUI TurnIndexText;

    public List<TimeLineIcon> Icons;

    void Awake()
    {
        rt = transform as RectTransform;
        Icons = new List<TimeLineIcon>();

        UpdateHeight(true);
    }

    public void AddIcon(TimeLineIcon icon)
    {
        Icons.Add(icon);
        icon.CurrentTurn = this;
        icon.Attached = false;

        SortIcons();
    }

    public void RemoveIcon(TimeLineIcon icon)
    {
        Icons.Remove(icon);
        icon.CurrentTurn = null;
        icon.Attached = false;

        SortIcons();
    }

    public void SortIcons()
    {
        // Icons in the ChooseCard state sort first, ordered among themselves by play order; all
        // others use action order. Icons that are destroyed or have no participant compare equal.
        Icons.Sort((TimeLineIcon x, TimeLineIcon y) =>
        {
            if (x && y && x.Participant != null && y.Participant != null)
            {
                if (x.CurrentState == TimeLineIcon.State.ChooseCard ||
                    y.CurrentState == TimeLineIcon.State.ChooseCard)
                {
                    // Player rows need to come first in the time line so the player knows
                    // at a glance when they need to make a choice.
                    if (x.CurrentState != TimeLineIcon.State.ChooseCard)
                    {
                        return 1;
                    }
                    else if (y.CurrentState != TimeLineIcon.State.ChooseCard)
                    {
                        return -1;
                    }
                    else
                    {
                        return x.Participant.ComparePlayOrder( y.Participant );
                    }
                }

                return x.Participant.CompareActionOrder(y.Participant);
            }

            return 0;
        });
    }

    void Update()
    {
        UpdateHeight(false);
    }

    void UpdateHeight(bool instant = true)
    {
        // Example: 3 icons give 160 + 115 × 2 = 390; 0 or 1 icon gives 160.
        float desiredHeight = EmptyHeight + HeightPerIcon * Mathf.Max(0, Icons.Count - 1);

        if (instant)
        {
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, desiredHeight);
        }
        else
        {
            // Each frame closes a 10 × deltaTime share of the remaining gap; at 60 fps that is
            // about a sixth.
            float newHeight = Mathf.Lerp(rt.sizeDelta.y, desiredHeight, Time.deltaTime * 10.0f);
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, newHeight);

        }
    }

    public Vector3 GetPosition(TimeLineIcon icon, Transform relative_to)
    {
        if (Icons.Count >= 2)
        {
            // Offsets are centred on the middle index. With 3 icons, mid is 2, so indices 0, 1 and
            // 2 get offsets −115, 0 and +115 along the container's up axis.
            int mid = Icons.Count - 1;
            for (int i = 0; i < Icons.Count; i++)
            {
                if (Icons[i] == icon)
                {
                    float offset = (i - mid * 0.5f) * HeightPerIcon;

                    return Container.transform.position + Container.transform.TransformVector( Vector3.up * offset);
                }
            }
        }

        // With fewer than two icons, or when the icon is not in this turn, the container's centre
        // is returned.
        return Container.transform.position;
    }
}
