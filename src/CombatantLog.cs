/*
 * Shows floating combat text above combatants. Damage, heal and flurry-miss texts spawn at once
 * with random timing. Other types go into a per-log queue, deduplicated by text, and Update
 * creates only the head item. That item leaves the queue when its anchor is returned, so queued
 * texts appear one at a time. Anchors and per-type text objects are pooled in static lists shared
 * by every log and reused when inactive.
 */
using System.Collections.Generic;
using UnityEngine;

public class CombatantLog : MonoBehaviour {

    /// <summary>
    /// A pending queued text. Create sets Created to true even when no anchor could be spawned
    /// because the performer or its TextRoot attachment was missing.
    /// </summary>
    protected class LogItem {
        public bool Created;
        private Combatant Combatant;
        private Game.FloatyTextType Type;
        public string Text;
        public GameObject Anchor;

        public LogItem(Combatant c, Game.FloatyTextType type, string str) {
            this.Combatant = c;
            this.Text = str;
            this.Type = type;
            this.Created = false;
        }

        public void Create(CombatantLog logger) {
            if (this.Combatant != null && this.Combatant.Performer != null) {
                var tf = this.Combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
                if (tf) {
                    this.Anchor = InstantiateFloater(logger, tf.position, this.Type, this.Text);
                }
            }
            this.Created = true;
        }
    }



    private Queue<LogItem> LogItems;
    /// <summary>
    /// Pool of anchor objects that each carry a FloatyText and are parked inactive between uses.
    /// </summary>
    private static List<GameObject> anchors;
    /// <summary>
    /// One pool list per text type, indexed by the type's integer value.
    /// </summary>
    private static List<List<GameObject>> floatyTexts;

    public CombatantUI UI { get; set; }

    /// <summary>
    /// Checks only queued items that have been created, have an anchor and whose FloatyText is
    /// still showing. Immediate damage, heal and flurry-miss texts are never queued, so they are
    /// never found here.
    /// </summary>
    public bool IsDisplayingItemOfType(Game.FloatyTextType text_type) {
        foreach (var log_item in this.LogItems) {
            if (log_item.Anchor && log_item.Created) {
                FloatyText ft = log_item.Anchor.GetComponent<FloatyText>();
                if (ft && ft.TextType == text_type && ft.IsShowing) {
                    return true;
                }
            }
        }
        return false;
    }

	void Awake() {
        this.LogItems = new Queue<LogItem>();

        // The static pools outlive each instance. Later Awakes prune destroyed entries, which
        // compare equal to null in Unity, instead of reallocating the lists.
        if (anchors == null) {
            anchors = new List<GameObject>();
        }
        else{
            anchors.RemoveAll(x => x == null);
        }

        // Builds lists for type values 0 through 6, so GetTextObject and ReturnTextObject expect
        // text types within that range.
        var max_type = 6;
        if(floatyTexts == null) {
            floatyTexts = new List<List<GameObject>>();
            for (int i = 0; i <= max_type; ++i) {
                floatyTexts.Add(new List<GameObject>());
            }
        }
        else{
            for (int i = 0; i <= max_type; ++i) {
                floatyTexts[i].RemoveAll(x => x == null);
            }
        }
    }

    /// <summary>
    /// Reuses an inactive pooled anchor found by the scan, removing it from the pool and activating
    /// it. Otherwise it builds a new anchor with a FloatyText component.
    /// </summary>
    public static GameObject GetAnchor() {
        if (anchors.Count > 0) {
            GameObject r = null;
            for (var j = 0; j < anchors.Count - 1; ++j) {
                if (!anchors[j].activeSelf) {
                    r = anchors[j];
                    break;
                }
            }
            if (r) {
                anchors.Remove(r);
                r.SetActive(true);
                return r;
            }
        }
        var ret = new GameObject("TextAnchor");
        ret.AddComponent<FloatyText>();
        return ret;
    }

    /// <summary>
    /// If the returned anchor belongs to this logger's head item, that item is dequeued, which lets
    /// Update create the next queued text. The anchor is then parked inactive in the pool.
    /// </summary>
    public static void ReturnAnchor(CombatantLog logger, GameObject a) {
        if (logger && logger.LogItems.Count > 0) {
            var log_item = logger.LogItems.Peek();
            if (log_item != null && log_item.Created && log_item.Anchor == a) {
                log_item.Anchor = null;
                logger.LogItems.Dequeue();
            }
        }
        anchors.Add(a);
        a.SetActive(false);
    }

    /// <summary>
    /// Reuses an inactive pooled text object of this type, or otherwise instantiates the type's
    /// prefab from Game.Instance.FloatyTextPrefabs.
    /// </summary>
    public static GameObject GetTextObject(Game.FloatyTextType text_type) { 
        var list = floatyTexts[(int)text_type];
        if (list.Count > 0) {
            GameObject r = null;
            for (var j = 0; j < list.Count - 1; ++j) {
                if (!list[j].activeSelf) {
                    r = list[j];
                    break;
                }
            }
            if (r) {
                list.Remove(r);
                r.SetActive(true);
                return r;
            }
        }
        var ret = GameObject.Instantiate(Game.Instance.FloatyTextPrefabs[(int)text_type]);
        list.Add(ret);
        return ret;
    }

    public static void ReturnTextObject(Game.FloatyTextType text_type, GameObject tr) {
        var list = floatyTexts[(int)text_type];
        // Resets any UIPop before the object is parked, so its pop state starts again on reuse.
        var pop = tr.GetComponent<UIPop>();
        if (pop) {
            pop.Reset();
        }
        list.Add(tr);
        tr.SetActive(false);
    }

    public static void CreateFloater(Game.FloatyTextType type, Combatant combatant, string str) {
        if (combatant != null) {
            HealthComponent health = combatant.GetComponent<HealthComponent>();
            // Damage text is dropped for a combatant that is neither alive nor resurrecting. Other
            // types still show.
            if (health && !health.IsAliveOrResurrecting() && type == Game.FloatyTextType.Damage) {
                return;
            }
            if (combatant != null && combatant.UI != null && combatant.UI.Logger != null) {
                combatant.UI.Logger.AddItem(combatant, type, str);
            }
        }
    }

    // really this should be a method on combatant
    public static GameObject InstantiateFloater(CombatantLog logger, Vector3 position, Game.FloatyTextType type, string str, float rise = 0.0f, float fade_in_time = 0.3f, float show_time = 0.7f, float fade_out_time = 0.3f, bool ui = false) {
        GameObject obj = GetAnchor();
        FloatyText floaty = obj.GetComponent<FloatyText>();
        // UI floaters go under the main canvas. World floaters are unparented and sit at the given
        // world position.
        if (ui) {
            obj.transform.SetParent(Game.Instance.MainCanvas.transform, false);
        }
        else {
            obj.transform.SetParent(null, false);
        }
        obj.transform.position = position;

        if (floaty) {
            // The text child is always parented to the main canvas, whatever the anchor's parent.
            // The FloatyText gets the logger so it can report back when it finishes.
            var child = GetTextObject(type);
            child.transform.SetParent(Game.Instance.MainCanvas.transform, false);
            floaty.Init(str, child, 0, rise, fade_in_time, show_time, fade_out_time, ui);
            floaty.TextType = type;
            floaty.Logger = logger;
        }

        return obj;
    }

    private bool ShouldQueueFloater(Game.FloatyTextType type) {
        // queue other effects for stacked combat texts
        if (type == Game.FloatyTextType.Damage || type == Game.FloatyTextType.Heal || type == Game.FloatyTextType.FlurryMiss) {
            return false;
        }
        return true;
    }

    public void AddItem(Combatant c, Game.FloatyTextType type, string str) {
        if (!ShouldQueueFloater(type)) {
            if (c != null && c.Performer != null) {
                var tf = c.Performer.GetAttachment(AttachmentPoint.TextRoot);
                if (tf) {
                    // The random scale in 0.5..1.5 stretches all three timings. For example, a
                    // random value of 0.5 gives a scale of 1.0, so fade-in 0.3, show 0.7 and
                    // fade-out 1.5 seconds, with a rise of 150.
                    float scale_random = Random.value;
                    float scale = Mathf.Lerp(0.5f, 1.5f, scale_random);
                    CombatantLog.InstantiateFloater(this, tf.position, type, str, 150, 0.3f * scale, 0.7f * scale, 1.5f * scale);
                }
            }
        }
        else {
            if (c != null) {
                bool exists = false;
                // Nothing is enqueued if a queued item already has the same text, so repeated
                // identical texts collapse into one.
                foreach (var item in this.LogItems) {
                    if (item.Text == str) {
                        exists = true;
                        break;
                    }
                }
                if (!exists) {
                    this.LogItems.Enqueue(new LogItem(c, type, str));
                }
            }
        }
    }

	void Update () {
        if (LogItems.Count > 0) {
            var log_item = LogItems.Peek();
            // Only the head is created. If it got no anchor it is dropped at once; otherwise it
            // stays at the head until ReturnAnchor dequeues it, and later items wait.
            if (log_item != null && !log_item.Created) {
                log_item.Create(this);
                if (!log_item.Anchor) {
                    LogItems.Dequeue();
                }
            }
        }
    }

    private void LateUpdate() {
    }
}
