// Stand-in for the iTween tweening package (not available here): each tween is an iTween component on the target
// that waits "delay", interpolates over "time" with the ease, applies the value (or sends it to "onupdate"), then
// calls "oncomplete" and removes itself.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    /// <summary>
    /// Only a subset of real iTween's ease types is listed; names such as easeOutExpo and spring
    /// are absent from this stub.
    /// </summary>
    public enum EaseType
    {
        easeInQuad,
        easeOutQuad,
        easeInOutQuad,
        easeInCubic,
        easeOutCubic,
        easeInQuint,
        easeOutQuint,
        easeInOutSine,
        easeInBack,
        easeOutBack,
        easeOutBounce,
        linear
    }

    private enum Kind
    {
        Value,
        Move,
        Scale,
        Rotate,
        Punch,
        Color
    }

    private Kind kind;
    private Hashtable args;
    private object from;
    private object to;
    private float duration;
    private float delay;
    private float elapsed;
    private bool started;
    private bool isLocal;
    private bool ignoreTimeScale;
    private EaseType ease;
    private string tweenName;
    private Renderer[] renderers;

    /// <summary>
    /// Real iTween's Hash logs an error and returns null when given an odd number of arguments.
    /// This stub has no such check and silently drops the last one.
    /// </summary>
    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable(args.Length / 2);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            table[args[i]] = args[i + 1];
        }
        return table;
    }

    public static void ValueTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Value, args, args["from"], args["to"]);
    }

    public static void MoveTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Move, args, null, args["position"]);
    }

    public static void ScaleTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Scale, args, null, args["scale"]);
    }

    public static void ScaleTo(GameObject target, Vector3 scale, float time)
    {
        ScaleTo(target, Hash("scale", scale, "time", time));
    }

    // Sets the given scale at once and tweens back to the current one.
    public static void ScaleFrom(GameObject target, Hashtable args)
    {
        if (target == null)
        {
            return;
        }
        Vector3 original = target.transform.localScale;
        target.transform.localScale = (Vector3)args["scale"];
        Launch(target, Kind.Scale, args, null, original);
    }

    public static void RotateTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Rotate, args, null, args["rotation"]);
    }

    public static void RotateAdd(GameObject target, Hashtable args)
    {
        iTween tween = Launch(target, Kind.Rotate, args, null, null);
        if (tween != null)
        {
            tween.to = (Vector3)args["amount"];
            tween.args["__add"] = true;
        }
    }

    public static void PunchScale(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Punch, args, null, args["scale"] ?? args["amount"]);
    }

    public static void PunchScale(GameObject target, Vector3 amount, float time)
    {
        PunchScale(target, Hash("amount", amount, "time", time));
    }

    public static void ColorTo(GameObject target, Color color, float time)
    {
        Launch(target, Kind.Color, Hash("color", color, "time", time), null, color);
    }

    public static void Stop(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        foreach (iTween tween in target.GetComponents<iTween>())
        {
            tween.Finish(false);
        }
    }

    public static void StopByName(GameObject target, string name)
    {
        if (target == null)
        {
            return;
        }
        foreach (iTween tween in target.GetComponents<iTween>())
        {
            if (tween.tweenName == name)
            {
                tween.Finish(false);
            }
        }
    }

    private static iTween Launch(GameObject target, Kind kind, Hashtable args, object from, object to)
    {
        if (target == null)
        {
            return null;
        }
        iTween tween = target.AddComponent<iTween>();
        tween.kind = kind;
        tween.args = args;
        tween.from = from;
        tween.to = to;
        // Of the tween options, only time, delay, islocal, ignoretimescale, easetype and name are
        // read here, besides the callback keys. Keys that real iTween honours, such as speed and
        // looptype, are ignored by this stub.
        tween.duration = args.ContainsKey("time") ? Convert.ToSingle(args["time"]) : 1f;
        tween.delay = args.ContainsKey("delay") ? Convert.ToSingle(args["delay"]) : 0f;
        tween.isLocal = args["islocal"] is bool local && local;
        tween.ignoreTimeScale = args["ignoretimescale"] is bool ignore && ignore;
        // With no easetype given this stub eases with easeOutQuad, while real iTween defaults to
        // easeOutExpo.
        tween.ease = args["easetype"] is EaseType e ? e : EaseType.easeOutQuad;
        tween.tweenName = args["name"] as string;
        return tween;
    }

    private void Update()
    {
        if (args == null)
        {
            return;
        }
        float dt = ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
        if (!started)
        {
            delay -= dt;
            if (delay > 0f)
            {
                return;
            }
            Begin();
            if (args == null)
            {
                return;
            }
            dt = -delay;
        }
        elapsed += dt;
        float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
        Apply(Ease(ease, t), t);
        if (t >= 1f && this != null && args != null)
        {
            Finish(true);
        }
    }

    // Move, scale and rotate tweens start from the values the object has when the delay ends.
    private void Begin()
    {
        started = true;
        Transform tr = transform;
        switch (kind)
        {
            case Kind.Move:
                from = isLocal ? tr.localPosition : tr.position;
                break;
            case Kind.Scale:
            case Kind.Punch:
                from = tr.localScale;
                break;
            case Kind.Rotate:
                from = isLocal ? tr.localEulerAngles : tr.eulerAngles;
                if (args.ContainsKey("__add"))
                {
                    to = (Vector3)from + (Vector3)to;
                }
                else
                {
                    to = ClosestAngles((Vector3)from, (Vector3)to);
                }
                break;
            case Kind.Color:
                renderers = GetComponentsInChildren<Renderer>();
                from = renderers.Length > 0 && renderers[0].material != null ? renderers[0].material.GetColor("_Color") : (Color)to;
                break;
        }
        Callback(args, "onstart", null);
    }

    private void Apply(float e, float t)
    {
        Transform tr = transform;
        switch (kind)
        {
            case Kind.Value:
                Callback(args, "onupdate", Interpolate(from, to, e));
                return;
            case Kind.Move:
                if (isLocal)
                {
                    tr.localPosition = LerpV((Vector3)from, (Vector3)to, e);
                }
                else
                {
                    tr.position = LerpV((Vector3)from, (Vector3)to, e);
                }
                break;
            case Kind.Scale:
                tr.localScale = LerpV((Vector3)from, (Vector3)to, e);
                break;
            case Kind.Rotate:
                Vector3 angles = LerpV((Vector3)from, (Vector3)to, e);
                if (isLocal)
                {
                    tr.localEulerAngles = angles;
                }
                else
                {
                    tr.eulerAngles = angles;
                }
                break;
            case Kind.Punch:
                tr.localScale = (Vector3)from + (Vector3)to * (Mathf.Sin(t * Mathf.PI * 3f) * (1f - t));
                break;
            case Kind.Color:
                Color c = (Color)from + ((Color)to - (Color)from) * e;
                foreach (Renderer r in renderers)
                {
                    if (r != null && r.material != null)
                    {
                        r.material.SetColor("_Color", c);
                    }
                }
                break;
        }
        Callback(args, "onupdate", null);
    }

    private void Finish(bool complete)
    {
        Hashtable finished = args;
        args = null;
        Destroy(this);
        if (complete && finished != null)
        {
            Callback(finished, "oncomplete", null);
        }
    }

    // A callback is either a method name sent to its target (default: this object) or an Action<object>.
    private void Callback(Hashtable args, string key, object value)
    {
        if (args == null)
        {
            return;
        }
        object callback = args[key];
        if (callback is Action<object> action)
        {
            action(value ?? args[key + "params"]);
        }
        else if (callback is string method)
        {
            GameObject target = args[key + "target"] as GameObject;
            if (target == null)
            {
                target = args.ContainsKey(key + "target") ? null : gameObject;
            }
            if (target == null)
            {
                return;
            }
            object arg = value ?? args[key + "params"];
            if (arg != null)
            {
                target.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                target.SendMessage(method, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    private static object Interpolate(object a, object b, float e)
    {
        switch (a)
        {
            case Vector3 v:
                return LerpV(v, (Vector3)b, e);
            case Vector2 v:
                return (Vector2)LerpV(v, (Vector2)b, e);
            case Color c:
                return c + ((Color)b - c) * e;
            case Rect r:
                Rect rb = (Rect)b;
                return new Rect(LerpF(r.x, rb.x, e), LerpF(r.y, rb.y, e),
                    LerpF(r.width, rb.width, e), LerpF(r.height, rb.height, e));
            default:
                return LerpF(Convert.ToSingle(a), Convert.ToSingle(b), e);
        }
    }

    private static float LerpF(float a, float b, float e)
    {
        return a + (b - a) * e;
    }

    private static Vector3 LerpV(Vector3 a, Vector3 b, float e)
    {
        return a + (b - a) * e;
    }

    private static float DeltaAngle(float a, float b)
    {
        float d = (b - a) % 360f;
        if (d > 180f) d -= 360f;
        if (d < -180f) d += 360f;
        return d;
    }

    // Each target angle is moved to within 180 degrees of the start, so the rotation takes the short way.
    private static Vector3 ClosestAngles(Vector3 start, Vector3 end)
    {
        return new Vector3(start.x + DeltaAngle(start.x, end.x), start.y + DeltaAngle(start.y, end.y),
            start.z + DeltaAngle(start.z, end.z));
    }

    private static float Ease(EaseType type, float t)
    {
        const float back = 1.70158f;
        switch (type)
        {
            case EaseType.easeInQuad: return t * t;
            case EaseType.easeOutQuad: return t * (2f - t);
            case EaseType.easeInOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
            case EaseType.easeInCubic: return t * t * t;
            case EaseType.easeOutCubic: return 1f - Mathf.Pow(1f - t, 3f);
            case EaseType.easeInQuint: return Mathf.Pow(t, 5f);
            case EaseType.easeOutQuint: return 1f - Mathf.Pow(1f - t, 5f);
            case EaseType.easeInOutSine: return 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI);
            case EaseType.easeInBack: return t * t * ((back + 1f) * t - back);
            case EaseType.easeOutBack: float u = t - 1f; return u * u * ((back + 1f) * u + back) + 1f;
            case EaseType.easeOutBounce: return Bounce(t);
            default: return t;
        }
    }

    private static float Bounce(float t)
    {
        if (t < 1f / 2.75f) return 7.5625f * t * t;
        if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
        if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
        t -= 2.625f / 2.75f;
        return 7.5625f * t * t + 0.984375f;
    }
}
