/*
 * Plays an announcement banner. Show fills in the texts, parks the title off-screen right and the
 * item off-screen left, then fades the canvas group in and slides both to x = 0. Two realtime
 * coroutines queue DoEffect after the slide and Hide after the slide plus DisplayTime. Hide slides
 * both out the opposite sides and fades out after SlideTime, and iTween's oncomplete then calls
 * OnComplete to deactivate the object. All tweens and delays ignore timescale, and outside play
 * mode only the texts change.
 */
using UnityEngine;
using TMPro;
using System.Collections;

[ExecuteInEditMode]
public class LimitBreakAnnounceUI : MonoBehaviour
{
    public CanvasGroup CG;
    public TextMeshProUGUI Title;
    public GameObject Item;
    public TextMeshProUGUI ItemDesc;
    public Transform EffectPos;
    public GameObject EffectPrefab;
    /// <summary>
    /// Duration of the alpha tween in unscaled seconds, independent of SlideTime.
    /// </summary>
    public float FadeTime;
    public float SlideTime;
    /// <summary>
    /// Seconds the banner rests after sliding in; Hide starts at SlideTime + DisplayTime after
    /// Show.
    /// </summary>
    public float DisplayTime;

    void Awake()
    {
        // Starts transparent; with ExecuteInEditMode this also runs in the editor, where Show
        // never fades it in.
        CG.alpha = 0;
    }

    void Update()
    {
    }

    public void Show(string title, string description)
    {       
        Title.text = title;
        ItemDesc.text = description;
        // Outside play mode only the texts are set and nothing animates.
        if (Application.isPlaying)
        {
            // Reactivates the object, which OnComplete deactivated at the end of the previous
            // Hide.
            gameObject.SetActive(true);
            CG.alpha = 0;
            var titleRT = Title.transform as RectTransform;
            var pos = titleRT.localPosition;
            pos.x = 0;
            // Keeps the current y and z so only x animates.
            var titleShowPos = pos;
            // Parks the title past the right edge by half its width, so a 400-wide title starts at
            // x = 1224.
            pos.x = 1024 + titleRT.rect.width / 2;
            titleRT.localPosition = pos;
            var itemRT = Item.transform as RectTransform;
            pos = itemRT.localPosition;
            pos.x = 0;
            var itemShowPos = pos;
            // The item is mirrored onto the left side.
            pos.x = -(1024 + itemRT.rect.width / 2);
            itemRT.localPosition = pos;
            // Alpha tween; iTween passes each value to OnUpdateFade on this object.
            iTween.ValueTo(gameObject, iTween.Hash(
                "from", 0.0f,
                "to", 1.0f,
                "time", FadeTime,
                "ignoretimescale", true,
                "onupdatetarget", gameObject,
                "onupdate", "OnUpdateFade",
                "delay", 0.0f
            ));
            // easeOutQuint starts fast and settles gently at x = 0.
            iTween.MoveTo(Title.gameObject, iTween.Hash(
                "position", titleShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeOutQuint
            ));
            iTween.MoveTo(Item.gameObject, iTween.Hash(
                "position", itemShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeOutQuint
            ));
            // Hide and DoEffect are queued on unscaled time, matching the tweens, so the banner
            // also leaves while the timescale is paused.
            StartCoroutine(InvokeRealtime(Hide, SlideTime + DisplayTime));
            // DoEffect fires as the slide ends, well before Hide.
            StartCoroutine(InvokeRealtime(DoEffect, SlideTime));
        }
    }

    /// <summary>
    /// Runs the same sequence as Show(string, string), but the title is the localised hero or
    /// monster key.
    /// </summary>
    public void Show(bool hero, string desc)
    {
        Title.text = hero ? "LB_HERO_ACTIVATE".Localise() : "LB_MONSTER_ACTIVATE".Localise();
        ItemDesc.text = desc;
        if (Application.isPlaying)
        {
            gameObject.SetActive(true);
            CG.alpha = 0;
            var titleRT = Title.transform as RectTransform;
            var pos = titleRT.localPosition;
            pos.x = 0;
            var titleShowPos = pos;
            pos.x = 1024 + titleRT.rect.width / 2;
            titleRT.localPosition = pos;
            var itemRT = Item.transform as RectTransform;
            pos = itemRT.localPosition;
            pos.x = 0;
            var itemShowPos = pos;
            pos.x = -(1024 + itemRT.rect.width / 2);
            itemRT.localPosition = pos;
            iTween.ValueTo(gameObject, iTween.Hash(
                "from", 0.0f,
                "to", 1.0f,
                "time", FadeTime,
                "ignoretimescale", true,
                "onupdatetarget", gameObject,
                "onupdate", "OnUpdateFade",
                "delay", 0.0f
            ));
            iTween.MoveTo(Title.gameObject, iTween.Hash(
                "position", titleShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeOutQuint
            ));
            iTween.MoveTo(Item.gameObject, iTween.Hash(
                "position", itemShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeOutQuint
            ));
            // Each Show starts its own pair of coroutines, so a second Show before the first Hide
            // leaves the earlier ones running, and the first Hide still fires on its own schedule.
            StartCoroutine(InvokeRealtime(Hide, SlideTime + DisplayTime));
            StartCoroutine(InvokeRealtime(DoEffect, SlideTime));
        }
    }

    public void Hide()
    {
        if (Application.isPlaying)
        {
            var titleRT = Title.transform as RectTransform;
            var pos = titleRT.localPosition;
            pos.x = 0;
            var titleShowPos = pos;
            // The title exits to the left, the side opposite its entry, keeping its y and z.
            titleShowPos.x = -(1024 + titleRT.rect.width / 2);

            var itemRT = Item.transform as RectTransform;
            pos = itemRT.localPosition;
            pos.x = 0;
            var itemShowPos = pos;
            // The item exits to the right.
            itemShowPos.x = 1024 + itemRT.rect.width / 2;
            // easeInQuint starts slowly and accelerates off-screen.
            iTween.MoveTo(Title.gameObject, iTween.Hash(
                "position", titleShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeInQuint
            ));
            iTween.MoveTo(Item.gameObject, iTween.Hash(
                "position", itemShowPos,
                "islocal", true,
                "time", SlideTime,
                "ignoretimescale", true,
                "delay", 0.0f,
                "easetype", iTween.EaseType.easeInQuint
            ));
            // The fade waits SlideTime so the slide-out plays at full opacity. With SlideTime 0.5
            // and FadeTime 0.3, alpha starts dropping at 0.5 s and reaches 0 at 0.8 s, when
            // OnComplete deactivates the object.
            iTween.ValueTo(gameObject, iTween.Hash(
                "from", 1.0f,
                "to", 0.0f,
                "time", FadeTime,
                "ignoretimescale", true,
                "onupdatetarget", gameObject,
                "onupdate", "OnUpdateFade",
                "oncmpletetarget", gameObject,
                "oncomplete", "OnComplete",
                "delay", SlideTime
            ));
        }
    }

    public void DoEffect()
    {
        // Does nothing when EffectPos is unassigned.
        if (EffectPos)
        {
            // Clears earlier effect instances so repeated announcements leave one. Destroy takes
            // effect at the end of the frame, so the loop still visits every child.
            foreach (Transform t in EffectPos)
            {
                Destroy(t.gameObject);
            }
            GameObject go = Instantiate(EffectPrefab);
            // worldPositionStays false keeps the prefab's local transform relative to EffectPos.
            go.transform.SetParent(EffectPos, false);
        }
    }

    void OnUpdateFade(float value)
    {
        // Receives every value of both alpha tweens.
        CG.alpha = value;
    }

    void OnComplete()
    {
        gameObject.SetActive(false);
    }

    private IEnumerator InvokeRealtime(System.Action action, float delay)
    {
        // WaitForSecondsRealtime uses unscaled time, matching the tweens' ignoretimescale.
        yield return new WaitForSecondsRealtime(delay);
        action();
    }
}
