/*
 * A UI Text that also runs in edit mode and holds curve settings; on Awake it records whether an
 * Outline component is present.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class CurvedText : Text
{
    public AnimationCurve Curve;
    public bool KeepLettersVertical;
    public float TextAngle = 0.5f;
    public float BodgeAdjust = 70.0f;
    public float CurveHeight;
    public float BodgeCentre;

    private bool HasOutline;

    protected override void Awake()
    {
        HasOutline = GetComponent<Outline>() != null;
    }

    void Update()
    {
    }
}
