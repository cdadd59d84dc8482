/*
 * Animates two bar images toward a target height and fades a scan-line overlay. TurnOn and TurnOff
 * only set the target (150 or 0) unless asked to jump there at once. Update then eases
 * CurrentHeight toward the target each frame, and UpdateBars writes it to the sizeDelta.y of both
 * bars.
 */
using UnityEngine;
using UnityEngine.UI;

public class LetterBox : Singleton<LetterBox>
{
    public Image Top;
    public Image Bottom;
    public CanvasGroup ScanLines;
    /// <summary>
    /// Target bar height in canvas units; this class only ever sets it to 0 or 150.
    /// </summary>
    int DesiredHeight;
    float CurrentHeight;

    public bool ShowScanLines { get; set; }

    protected override bool Persistent { get { return false; } }

    protected override void Awake()
    {
        base.Awake();
        // Applies CurrentHeight, which is 0 at start, so both bars begin collapsed whatever their
        // size in the scene.
        UpdateBars();
    }

    void Update()
    {
        if (IsTransitioning())
        {
            // Exponential ease: each frame closes deltaTime*10 of the remaining gap, so at 60 fps
            // going from 0 to 150 reaches about 25 in the first frame and slows as it nears the
            // target.
            CurrentHeight = Mathf.Lerp(CurrentHeight, DesiredHeight, Time.deltaTime * 10.0f);
            UpdateBars();
        }
        else
        {
            // Once within 1 unit the height snaps to the target, so IsTransitioning stays false.
            CurrentHeight = DesiredHeight;
        }
        float scanLinesAlpha = ShowScanLines ? 1.0f : 0.0f;
        // The scan-line fade runs every frame, independently of the bars.
        ScanLines.alpha = Mathf.Lerp(ScanLines.alpha, scanLinesAlpha, Time.deltaTime * 10.0f);
    }

    void UpdateBars()
    {
        Vector2 top = (Top.transform as RectTransform).sizeDelta;
        Vector2 bottom = (Bottom.transform as RectTransform).sizeDelta;
        top.y = CurrentHeight;
        bottom.y = CurrentHeight;
        (Top.transform as RectTransform).sizeDelta = top;
        (Bottom.transform as RectTransform).sizeDelta = bottom;
    }

    [AdvancedInspector.Inspect]
    public void TurnOn(bool instant = false)
    {
        // Returning early when already targeting 150 means a repeated call with instant=true does
        // not snap bars that are mid-transition.
        if (DesiredHeight == 150) { return; }
        DesiredHeight = 150;
        if (instant)
        {
            CurrentHeight = DesiredHeight;
            UpdateBars();
        }
    }

    [AdvancedInspector.Inspect]
    public void TurnOff(bool instant = false)
    {
        if (DesiredHeight == 0) { return; }
        DesiredHeight = 0;
        if (instant)
        {
            CurrentHeight = DesiredHeight;
            UpdateBars();
        }
    }

    public bool IsTransitioning()
    {
        // The 1-unit tolerance is needed because Lerp approaches the target asymptotically and
        // would not land on it exactly.
        return Mathf.Abs(CurrentHeight - DesiredHeight) > 1.0f;
    }

    public bool IsFullyOn()
    {
        return DesiredHeight > 0 && !IsTransitioning();
    }

    public bool IsFullyOff()
    {
        return DesiredHeight == 0 && !IsTransitioning();
    }
}
