/*
 * Draws animated targeting arcs from this object to one or more combatants, each built from a row
 * of section objects, a travelling head and a reticule under the target. Fire restarts the timer
 * and launches iTween value tweens whose callbacks write HeadInterp, LineFade and ReticuleFade;
 * UpdateParts runs every frame and places and colours every part from those values. Splash targets
 * arc from the first target rather than from this object. A closing tween ends in OnFinished,
 * which destroys the object when a Game instance exists and otherwise fires again. All timing uses
 * unscaled time.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public class TargetingLine : MonoBehaviour
{
    public GameObject SectionPrefab;
    public GameObject HeadPrefab;
    public GameObject ReticulePrefab;
    public GameObject SplashReticulePrefab;
    
    public Color EnemyTargetColor = Color.red;
    public Color FriendlyTargetColor = Color.green;
    /// <summary>
    /// Colour given to every part; only its alpha is replaced per part.
    /// </summary>
    public Color BaseTargetColor { get; set; }
    
    /// <summary>
    /// Section density: a 10 m line with a 1 m margin at each end and 1 section per metre gets 8
    /// sections, never fewer than 4.
    /// </summary>
    public float SectionsPerMetre = 1.0f;    
    public float TotalTime = 1.0f;    
    public bool ShowForever { get; set; }
    public bool JustReticule { get; set; }    
    /// <summary>
    /// In random mode only the component at RandomSection is shown, and Update refires every half
    /// TotalTime to move on to the next.
    /// </summary>
    public bool RandomTarget { get; set; }
    
    int RandomSection = 0;

    [Inspect]
    [RangeValue(0, 1)]
    public float LineMoveEnd = 0.5f;

    [Inspect]
    [RangeValue(0, 1)]
    public RangeFloat LineFadeOut = new RangeFloat(0.5f, 0.75f);
    
    [Inspect]
    [RangeValue(0, 1)]
    public RangeFloat ReticuleFadeIn = new RangeFloat(0.25f, 0.5f);
    
    [Inspect]
    [RangeValue(0, 1)]
    public RangeFloat ReticuleFadeOut = new RangeFloat(0.75f, 1.0f);

    /// <summary>
    /// Arc height per metre of line length; 0.2 on a 10 m line lifts the midpoint by 2 m.
    /// </summary>
    public float ArcAmount;

    /// <summary>
    /// Empty distance in metres at each end, turned into a fraction of line length per target.
    /// </summary>
    public float MarginDist = 1.0f;

    /// <summary>
    /// Added straight to the 0-1 position, so it is measured in line spans per second.
    /// </summary>
    public float ScrollSpeed = 0.5f;

    class TargetLineComponents
    {
        public bool SplashTarget;
        public List<GameObject> Sections;
        public GameObject Head;
        public GameObject Reticule;
        public Transform Source;
        public Transform Target;
        public Transform TargetBase;

        /// <summary>
        /// 0 to 1 progress of the head between the two margins, written by the head tween.
        /// </summary>
        public float HeadInterp;
        /// <summary>
        /// Fraction of the line left empty at each end, capped at 0.3.
        /// </summary>
        public float Margin;
    }

    List<TargetLineComponents> Components;

    float CurrentTime;    
    float LineFade;
    float ReticuleFade;

    void Awake()
    {
        Components = new List<TargetLineComponents>();
    }

    void Start()
    {
        // Targets must already be added here to get a head tween; any added later stay headless
        // until the next Fire.
        Fire();
        UpdateParts();
    }

    public bool HasTarget()
    {
        return Components.Count > 0;
    }

    public void AddTarget(Combatant target, bool splash_target = false)
    {    
        // A splash line starts from the first target, so it is dropped when there is none.
        if (splash_target && Components.Count == 0)
        {
            return;
        }

        TargetLineComponents new_comp = new TargetLineComponents();

        new_comp.SplashTarget = splash_target;
        new_comp.Source = new_comp.SplashTarget ? Components[0].Target : transform;
        // A disappearing performer is aimed at its root instead of its projectile point.
        new_comp.Target = target.Performer.Disappearing ? target.Performer.GetAttachment(AttachmentPoint.Root) : target.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
        new_comp.TargetBase = target.Performer.GetAttachment(AttachmentPoint.Root);

        // Targets missing either attachment are skipped without notice.
        if (new_comp.Target && new_comp.TargetBase)
        {
            new_comp.Sections = new List<GameObject>();

            if (!JustReticule)
            {
                Vector3 diff = new_comp.Source.transform.position - new_comp.Target.position;
                float len = diff.magnitude;
                // MarginDist 1 on a 10 m line gives 0.1; on a 2 m line it gives 0.5, capped to 0.3
                // so the span between margins never vanishes.
                new_comp.Margin = MarginDist / len;
                new_comp.Margin = Mathf.Min(0.3f, new_comp.Margin);

                // Truncated to int; the minimum of 4 keeps the spacing divisor Count - 1 in
                // UpdateParts positive.
                int sections = (int)Mathf.Max(4, (len - (MarginDist * 2.0f)) * SectionsPerMetre);
                for (int step = 0; step < sections; step++)
                {
                    GameObject section = Instantiate(SectionPrefab);
                
                    new_comp.Sections.Add(section);

                    section.transform.SetParent(this.transform, false);
                }

                new_comp.Head = Instantiate(HeadPrefab);
                new_comp.Head.transform.SetParent(this.transform, false);
            }

            new_comp.Reticule = new_comp.SplashTarget ? Instantiate(SplashReticulePrefab) : Instantiate(ReticulePrefab);
            new_comp.Reticule.transform.SetParent(this.transform, false);

            Components.Add(new_comp);
        }
    }

    void Update()
    {
        CurrentTime += Time.unscaledDeltaTime;

        // Half TotalTime matches the halved cycle Fire uses in random mode.
        if (RandomTarget && CurrentTime > (TotalTime * 0.5f))
        {
            Fire();
        }

        UpdateParts();
    }

    void SetTransform(TargetLineComponents components, Transform t, float interp)
    {
        if (components.Source && components.Target)
        {
            Vector3 diff = components.Source.position - components.Target.position;
            float len = diff.magnitude;
            float arc_amount = components.SplashTarget ? ArcAmount : ArcAmount;

            Vector3 pos = Vector3.Lerp(components.Source.position, components.Target.position, interp);
            // The sine lift is zero at both ends and peaks at interp 0.5, so the arc meets source
            // and target.
            pos.y += Mathf.Sin(interp * Mathf.PI) * (len * arc_amount);
            t.position = pos;

            // Tilts parts along the arc: 180 times arc degrees at the source end, 0 at the peak
            // and the negative at the target end; arc 0.2 gives 36 degrees.
            float x = Mathf.Cos(interp * Mathf.PI) * 90.0f * arc_amount * 2;
            Quaternion angle = Quaternion.AngleAxis(x, Vector3.right);
            t.rotation = Quaternion.LookRotation(diff) * angle;
        }
    }

    void UpdateParts()
    {
        for (int i = 0; i < Components.Count; i++)
        {
            TargetLineComponents components = Components[i];

            // reticule
            components.Reticule.transform.position = components.TargetBase.transform.position;

            Renderer[] renderers = components.Reticule.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                Color target_color = BaseTargetColor;
                target_color.a = ReticuleFade;

                // In random mode every reticule but the selected one is hidden.
                if (RandomTarget && RandomSection != i)
                {
                    target_color.a = 0;
                }
                                
                renderer.material.SetColor("_Color", target_color);
            }

            // Spins one radian per second of CurrentTime, starting over from zero on each Fire.
            components.Reticule.transform.rotation = Quaternion.Euler(0, CurrentTime * Mathf.Rad2Deg, 0);

            if (!JustReticule)
            {
                // all the lines
                float head_pos = Mathf.Lerp(components.Margin, 1 - components.Margin, components.HeadInterp);
                // The head sits between the margins at its tweened progress.
                SetTransform(components, components.Head.transform, head_pos);

                renderers = components.Head.GetComponentsInChildren<Renderer>();
                foreach (Renderer renderer in renderers)
                {
                    Color target_color = BaseTargetColor;

                    // The head stays hidden until its tween moves it, so delayed splash heads do
                    // not show early.
                    if (components.HeadInterp <= 0)
                    {
                        target_color.a = 0;
                    }
                    else
                    {
                        target_color.a = LineFade;
                    }

                    renderer.material.SetColor("_Color", target_color);
                }

                // As LineFade tweens from 1 to 0 the tail moves from 0 to 1, erasing the line from
                // the source end.
                float tail_pos = 1 - LineFade;

                for (int section = 0; section < components.Sections.Count; section++)
                {
                    // Sections start evenly spaced, then shift with time and wrap into 0..1 so
                    // they loop along the line; 0.75 plus 0.5 becomes 0.25.
                    float interp = (float)section / (float)(components.Sections.Count - 1);
                    interp += Time.unscaledTime * ScrollSpeed;
                    interp -= Mathf.Floor(interp);

                    float pos = Mathf.Lerp(components.Margin, 1 - components.Margin, interp);

                    Renderer renderer = components.Sections[section].GetComponent<Renderer>();
                    if (renderer)
                    {
                        // Doubled and clamped sine: full alpha through the middle, fading over the
                        // first and last sixth, where sin is below 0.5.
                        float alpha = Mathf.Sin(interp * Mathf.PI);
                        alpha *= 2.0f;
                        alpha = Mathf.Clamp01(alpha);

                        // Hides sections the head has not reached yet and those behind the fading
                        // tail.
                        if (pos > head_pos || pos < tail_pos)
                        {
                            alpha = 0;
                        }

                        Color target_color = BaseTargetColor;
                        target_color.a = alpha * LineFade;

                        renderer.material.SetColor("_Color", target_color);
                    }

                    SetTransform(components, components.Sections[section].transform, pos);
                }
            }
        }
    }

    void Fire()
    {
        CurrentTime = 0;
        LineFade = 1;
        ReticuleFade = 0;        

        float total_time = TotalTime;

        // Advances the shown component on each fire, wrapping past the last; with no components it
        // stays 0.
        RandomSection++;
        if (RandomSection > Components.Count-1)
        {
            RandomSection = 0;
        }

        if (RandomTarget)
        {
            // Random mode packs the whole cycle into half the time.
            total_time *= 0.5f;
        }

        for (int component = 0; component < Components.Count; component++)
        {
            // Every head is reset, including those hidden in random mode, which get no tween.
            Components[component].HeadInterp = 0;

            if (RandomTarget && RandomSection != component)
            {
               continue;
            }

            // Splash heads wait for the primary head to finish crossing.
            float delay = Components[component].SplashTarget ? total_time * LineMoveEnd : 0;

            // The component index rides in x because the update callback receives only the value;
            // OnUpdateHeadPos rounds it back while y carries progress.
            iTween.ValueTo(
                this.gameObject,
                iTween.Hash(
                    "from", new Vector3(component, 0, 0),
                    "to", new Vector3(component, 1, 0),
                    "time", total_time * LineMoveEnd,
                    "delay", delay,
                    "onupdatetarget", this.gameObject,
                    "onupdate", "OnUpdateHeadPos",
                    "ignoretimescale", true, 
                    "easetype", iTween.EaseType.easeOutCubic)
            );
        }

        // With total_time 1 and the default window 0.25-0.5, the reticule starts fading in at 0.25
        // s and is fully shown at 0.5 s.
        float reticule_start_pos = total_time * ReticuleFadeIn.min;
        float reticule_time = total_time * (ReticuleFadeIn.max - ReticuleFadeIn.min);

        if (JustReticule)
        {
            reticule_start_pos = 0.0f;
        }

        iTween.ValueTo(
                this.gameObject,
                iTween.Hash(
                    "from", 0f,
                    "to", 1f,
                    "time", reticule_time,
                    "ignoretimescale", true, 
                    "onupdatetarget", this.gameObject,
                    "onupdate", "OnUpdateReticuleFade",
                    "delay", reticule_start_pos)
            );

        if (!ShowForever)
        {
            // Unless kept visible, the fade out is scheduled at once, with the window starts as
            // delays.
            FadeOut(LineFadeOut.min, ReticuleFadeOut.min);
        }
    }

    /// <summary>
    /// Delays and durations scale TotalTime by the given fractions; the defaults of 0 start both
    /// fades immediately. A third tween waits for the later fade to end, then calls OnFinished.
    /// </summary>
    public void FadeOut(float line_fade_out_pct = 0f, float reticule_fade_out_pct = 0f)
    {
        // line fade out
        var line_fade_time = TotalTime * line_fade_out_pct;
        var line_fade_out_time = TotalTime * (LineFadeOut.max - LineFadeOut.min);

        iTween.ValueTo(
            this.gameObject,
            iTween.Hash(
                "from", 1f,
                "to", 0f,
                "time", line_fade_out_time,
                "ignoretimescale", true, 
                "onupdatetarget", this.gameObject,
                "onupdate", "OnUpdateLineFade",
                "delay", line_fade_time)
        );
        
        // reticule fade out
        var reticule_fade_time = TotalTime * reticule_fade_out_pct;
        var reticule_fade_out_time = TotalTime * (ReticuleFadeOut.max - ReticuleFadeOut.min);

        iTween.ValueTo(
            this.gameObject,
            iTween.Hash(
                "from", 1f,
                "to", 0f,
                "time", reticule_fade_out_time,
                "ignoretimescale", true, 
                "onupdatetarget", this.gameObject,
                "onupdate", "OnUpdateReticuleFade",
                "delay", reticule_fade_time)
        );

        // With the fractions Fire passes, the line fade ends at 0.5 + 0.25 and the reticule fade
        // at 0.75 + 0.25, so this waits 1 s; Dummy drops the values and only the completion
        // matters.
        iTween.ValueTo(
                this.gameObject,
                iTween.Hash(
                    "from", 1f,
                    "to", 0f,
                    "time", Mathf.Max(reticule_fade_out_time+reticule_fade_time, line_fade_time+line_fade_out_time),
                    "onupdatetarget", this.gameObject,
                    "onupdate", "Dummy",
                    "oncompletetarget", this.gameObject,
                    "oncomplete", "OnFinished")
            );

        // Cleared so later Fire calls schedule their own fade out.
        ShowForever = false;
    }

    void OnUpdateHeadPos(Vector3 head_pos)
    {
        // Rounded because the tweened x arrives as a float.
        int component = (int)Mathf.Round(head_pos.x);
        Components[component].HeadInterp = head_pos.y;
    }

    void OnUpdateLineFade(float fade)
    {
        LineFade = fade;
    }

    void OnUpdateReticuleFade(float fade)
    {
        ReticuleFade = fade;
    }

    void Dummy(float fade)
    {
    }

    void OnFinished()
    {
        if (Game.Instance)
        {
            foreach (var components in Components)
            {
                var renderers = components.Reticule.GetComponentsInChildren<Renderer>();
                foreach (Renderer renderer in renderers)
                {
                    // Reading renderer.material gave each renderer its own material copy,
                    // destroyed here before the object goes.
                    DestroyImmediate(renderer.material);
                }

                if (!JustReticule)
                {
                    renderers = components.Head.GetComponentsInChildren<Renderer>();
                    foreach (Renderer renderer in renderers)
                    {
                        DestroyImmediate(renderer.material);
                    }

                    for (int section = 0; section < components.Sections.Count; section++)
                    {
                        Renderer renderer = components.Sections[section].GetComponent<Renderer>();
                        if (renderer)
                        {
                            DestroyImmediate(renderer.material);
                        }
                    }
                }
            }

            Destroy(gameObject);
        }
        else
        {
            // Without a Game instance the line is not destroyed and keeps replaying.
            Fire();
        }
    }
}
