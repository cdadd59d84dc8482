/*
 * Scrolls a ScrollRect so that a child of its content sits centred in the viewport, as far as the
 * scroll range allows.
 */
using UnityEngine;
using UnityEngine.UI;

public static class UIExtensions {

    public static void Focus(this ScrollRect scroll_rect, Transform t)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so indexes 0
        // and 2 give the diagonal used below for centres and sizes.
        Vector3[] target_corners = new Vector3[4];
        t.GetComponent<RectTransform>().GetWorldCorners(target_corners);

        Vector3[] scroll_corners = new Vector3[4];
        scroll_rect.GetComponent<RectTransform>().GetWorldCorners(scroll_corners);

        Vector3[] content_corners = new Vector3[4];
        // t.parent is taken as the content rect, so it must have a RectTransform.
        t.parent.GetComponent<RectTransform>().GetWorldCorners(content_corners);

        Vector3 target_pos = target_corners[0] + (target_corners[2]-target_corners[0]) / 2f;
        Vector3 scroll_pos = scroll_corners[0] + (scroll_corners[2] - scroll_corners[0]) / 2f;
        Vector3 scroll_size = scroll_corners[2] - scroll_corners[0];
        Vector3 content_size = content_corners[2] - content_corners[0];

        if (scroll_rect.horizontal)
        {
            // The world offset from viewport centre to target centre is divided by the scrollable
            // range. Example: content 1000 wide, viewport 400 and target centre 300 right of the
            // viewport centre give -300/600 = -0.5, so the position rises by 0.5. Equal content
            // and viewport sizes make the divisor zero.
            float ang_horz = scroll_rect.horizontalNormalizedPosition - ((scroll_pos - target_pos) / (content_size - scroll_size).x).x;

            if (scroll_rect.movementType != ScrollRect.MovementType.Unrestricted)
            {
                // Elastic and Clamped movement keep the position within 0..1; Unrestricted
                // movement may go past it.
                ang_horz = Mathf.Clamp(ang_horz, 0, 1);
            }

            scroll_rect.horizontalNormalizedPosition = ang_horz;

        }


        if (scroll_rect.vertical)
        {

            float ang_vert = scroll_rect.verticalNormalizedPosition - ((scroll_pos - target_pos) / (content_size - scroll_size).y).y;
            if (scroll_rect.movementType != ScrollRect.MovementType.Unrestricted)
            {
                ang_vert = Mathf.Clamp(ang_vert, 0, 1);
            }

            scroll_rect.verticalNormalizedPosition = ang_vert;
        }
        
    }
}
