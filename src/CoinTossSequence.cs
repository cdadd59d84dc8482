/*
 * Plays a win or loss result: it shows a background, spawns the matching effect under it and fades
 * a canvas group from 0 to 1 with iTween. When the fade completes, OnComplete marks the sequence
 * finished and schedules Dismiss two seconds later. Dismiss destroys the effect, hides the
 * background and runs the callback passed to Play. iTween and Invoke reach OnUpdateTextAlpha,
 * OnComplete and Dismiss by name, so renaming any of them breaks the sequence.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using AdvancedInspector;

public class CoinTossSequence : MonoBehaviour {

    public TextMeshProUGUI resultText;
    public Image BG;
    public GameObject winEffectPrefab;
    public GameObject lossEffectPrefab;
    public CanvasGroup canvasGroup;
    public float fadeInTime;
    public float fadeInDelay;

    private bool Playing;
    private bool Finished;
    private ParticleSystemAutoDestroy effectInstance;
    private System.Action onFinished;

	void Awake() {
        // Keeps the background hidden until Play is called.
        BG.gameObject.SetActive(false);
    }

	// Update is called once per frame
	void Update () {
    }
	
    /// <summary>
    /// Inspector buttons run the sequence without a callback, so it can be previewed in the editor.
    /// </summary>
    [Inspect]
    public void TestWin() {
        Play(true, null);
    }

    [Inspect]
    public void TestLose() {
        Play(false, null);
    }

    public void Play(bool won, System.Action on_finished) {
        BG.gameObject.SetActive(true);

        Playing = true;

        GameObject obj;
        if (won) {
            obj = GameObject.Instantiate(winEffectPrefab);
        }
        else {
            obj = GameObject.Instantiate(lossEffectPrefab);
        }
        obj.transform.SetParent(BG.transform, false);
        effectInstance = obj.GetComponent<ParticleSystemAutoDestroy>();

        canvasGroup.alpha = 0;
        iTween.ValueTo(base.gameObject, iTween.Hash(
            "from", 0f,
            "to", 1f,
            "time", fadeInTime,
            "delay", fadeInDelay,
            "onupdatetarget", base.gameObject,
            "onupdate", "OnUpdateTextAlpha",
            "oncompletetarget", base.gameObject,
            "oncomplete", "OnComplete"
            ));

        // A second Play before Dismiss replaces the stored callback, so only the latest one runs.
        onFinished = on_finished;
    }

    public void Dismiss() {
        // Does nothing until the fade has completed, so an early call is ignored.
        if (Finished) {
            if (effectInstance) {
                GameObject.Destroy(effectInstance.gameObject);
            }
            Finished = false;
            Playing = false;
            BG.gameObject.SetActive(false);
            if (onFinished != null) {
                onFinished();
            }
            onFinished = null;
        }
    }

    public void OnComplete() {
        Finished = true;
        base.Invoke("Dismiss", 2);
    }

    public bool IsPlaying() {
        return Playing;
    }

    public bool IsFinished() {
        return Finished;
    }

    public void OnUpdateTextAlpha(float alpha) {
        canvasGroup.alpha = alpha;
    }
}
