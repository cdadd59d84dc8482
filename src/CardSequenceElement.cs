/*
 * One rule of a card sequence: a trigger (WhenToTrigger, with an action event name or a finished
 * effect as source) paired with a response that fires an action event or applies, removes or
 * messages effects. AdvancedInspector attributes order the fields and show or restrict them
 * through named members. Engine must be set before Fire; Fire runs a rule at most once until Init
 * clears the flag, except that sending OnFlurry re-arms it. Rules triggered by a finished effect
 * take a separate branch from the other triggers for each response.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

[Serializable]
public class CardSequenceElement {
  public enum OutputTriggerType {
    ApplyEffects,
    Action,
    RemoveEffects,
    SendMessageToEffects
  };

  /// <summary>
  /// Set by Fire and cleared by Init; while true, the rule does nothing.
  /// </summary>
  bool Fired;
  /// <summary>
  /// Without an Engine, Fire only logs an error, and by then the rule is already marked as fired.
  /// </summary>
  [HideInInspector]
  public CardSequencer Engine;


  [AdvancedInspector.Inspect (Priority = 0)]
  public CardSequencer.TriggerType WhenToTrigger;
  [AdvancedInspector.Inspect ("ShowSourceActionEvent", Priority = 1)]
  [AdvancedInspector.Restrict ("RestrictSourceActionEvent")]
  public string SourceActionEvent;
  [AdvancedInspector.Inspect ("ShowSourceEffect", Priority = 1)]
  [AdvancedInspector.Restrict ("RestrictEffect")]
  public Targeting SourceEffect;
  [AdvancedInspector.Inspect (Priority = 3)]
  public OutputTriggerType WhatToTrigger;
  [AdvancedInspector.Inspect ("ShowTargetActionEvent", Priority = 4)]
  [AdvancedInspector.Restrict ("RestrictTargetActionEvent")]
  public string TargetActionEvent;
  [AdvancedInspector.Inspect ("ShowTargetEffect", Priority = 4)]
  [AdvancedInspector.Restrict ("RestrictEffect")]
  public List<Targeting> targetEffects;
  [AdvancedInspector.Inspect ("HasMessage", Priority = 3)]
  public string Message;

  public CardSequenceElement () {
    // The constructor makes the list non-null for new instances; the TargetEffects getter still
    // copes if the field is null.
    targetEffects = new List<Targeting> ();
  }

  public void Init () {
    Fired = false;
  }

  public List<Targeting> TargetEffects {
    // A fresh empty list is returned when the field is null, so anything added to it is not kept.
    get { return (targetEffects != null) ? targetEffects : new List<Targeting> (); }
  }

  public bool Upgrade () {
    return false;
  }

  public override string ToString () {
    string val = string.Empty;
    switch (WhenToTrigger) {
      // Card-level triggers print their enum name; action and effect-finished triggers print their
      // source instead.
      default:
        val += "Card: " + WhenToTrigger.ToString ();
        break;
      case CardSequencer.TriggerType.ActionEvent:
        val += "Action: \"" + SourceActionEvent + "\"";
        break;
      case CardSequencer.TriggerType.EffectFinished:
        if (SourceEffect != null)
          val += "Effect Finished: \"" + SourceEffect.gameObject.name + "\"";
        else
          val += "Effect Finished: !!! MISSING !!!";
        break;
    }
    val += " > ";
    switch (WhatToTrigger) {
      case OutputTriggerType.Action:
        val += "Action: \"" + TargetActionEvent + "\"";
        break;
      case OutputTriggerType.ApplyEffects:
        // Null entries print a placeholder, e.g. an effect named Burn plus a null entry gives:
        // Apply Effect(s): "Burn, !!! MISSING !!!".
        if (TargetEffects.Count > 0) {
          string vals = string.Empty;
          foreach (var i in TargetEffects) {
            if (vals != string.Empty)
              vals += ", ";
            if (i)
              vals += i.gameObject.name;
            else
              vals += "!!! MISSING !!!";
          }
          val += "Apply Effect(s): \"" + vals + "\"";
        } else
          val += "Apply Effect: !!! MISSING !!!";
        break;
      case OutputTriggerType.RemoveEffects:
        if (TargetEffects.Count > 0) {
          string vals = string.Empty;
          foreach (var i in TargetEffects) {
            if (vals != string.Empty)
              vals += ", ";
            if (i)
              vals += i.gameObject.name;
            else
              vals += "!!! MISSING !!!";
          }
          val += "Remove Effect(s): \"" + vals + "\"";
        } else
          val += "Remove Effect: !!! MISSING !!!";
        break;
      case OutputTriggerType.SendMessageToEffects:
        if (TargetEffects.Count > 0) {
          string vals = string.Empty;
          foreach (var i in TargetEffects) {
            if (vals != string.Empty)
              vals += ", ";
            if (i)
              vals += i.gameObject.name;
            else
              vals += "!!! MISSING !!!";
          }
          val += "Send Message '" + Message + "' To Effect(s): \"" + vals + "\"";
        } else
          val += "Send Message '" + Message + "' To Effect(s): !!! MISSING !!!";
        break;
    }

    return val;
  }

  private bool CanFire () {
    // A rule with no target effects never fires, unless WhatToTrigger is Action.
    if (WhatToTrigger != OutputTriggerType.Action && TargetEffects.Count == 0)
      return false;
    // Makes the rule one-shot until Init is called.
    if (Fired)
      return false;
    return true;
  }

  public void Fire () {
    if (!CanFire ())
      return;

    // Marked before dispatch, so if Fire is called again during the dispatch, that second call
    // returns early.
    Fired = true;
    if (Engine != null) {
      // Effect-finished rules activate listed effects directly and remove or message differently
      // from rules with other triggers.
      if (WhenToTrigger == CardSequencer.TriggerType.EffectFinished) {
        switch (WhatToTrigger) {
          case OutputTriggerType.Action:
            if (Engine.Action)
              Engine.Action.FireEvent (TargetActionEvent);
            break;
          case OutputTriggerType.ApplyEffects:
            foreach (var i in TargetEffects) {
              if (i) {
                // The listed object itself is activated and handed to ActivateEffect, rather than
                // applied to targets.
                i.gameObject.SetActive (true);
                Engine.ActivateEffect (i.gameObject);
              }
            }
            break;
          case OutputTriggerType.RemoveEffects:
            // Every spawned effect whose CardEffectBase Id equals a listed effect's Id is removed,
            // e.g. two spawned copies of one listed effect are both finished and destroyed.
            List<CardEffectBase> toremove = new List<CardEffectBase> ();
            List<GameObject> targets = Engine.GetSpawnedEffects ();
            foreach (var i in TargetEffects) {
              if (i) {
                CardEffectBase baseeffect = i.GetComponent<CardEffectBase> ();
                if (baseeffect) {
                  foreach (var g in targets) {
                    var gg = g.GetComponent<CardEffectBase> ();
                    if (gg && gg.Id == baseeffect.Id)
                      toremove.Add (gg);
                  }
                }
              }
            }
            foreach (var r in toremove) {
              // OnFinished runs first; Unity's Destroy takes effect only at the end of the frame.
              r.OnFinished ();
              GameObject.Destroy (r.gameObject);
            }
            break;
          case OutputTriggerType.SendMessageToEffects:
            foreach (var i in TargetEffects) {
              if (i) {
                CardEffectBase baseeffect = i.GetComponent<CardEffectBase> ();
                if (baseeffect)
                  baseeffect.SendMessage (Message);
              }
            }
            break;
        }
      } else {
        switch (WhatToTrigger) {
          case OutputTriggerType.Action:
            if (Engine.Action)
              Engine.Action.FireEvent (TargetActionEvent);
            break;
          case OutputTriggerType.ApplyEffects:
            foreach (var i in TargetEffects) {
              // For other triggers, the engine applies the listed effect to its targets.
              if (i)
                Engine.ApplyEffectToTargets (i.gameObject);
            }
            break;
          case OutputTriggerType.RemoveEffects:
            foreach (var i in TargetEffects) {
              if (i) {
                CardEffectBase baseeffect = i.GetComponent<CardEffectBase> ();
                if (baseeffect) {
                  // Unlike the effect-finished branch, this finishes and destroys the listed
                  // effect object itself, not spawned copies matched by Id.
                  baseeffect.OnFinished ();
                  GameObject.Destroy (baseeffect.gameObject);
                }
              }
            }
            break;
          case OutputTriggerType.SendMessageToEffects:
            // Re-arms the rule so later OnFlurry messages are sent again; any other message is
            // sent once.
            if (Message == "OnFlurry") {
              //Example of when an enchantment can stack, it should also be able to remove itself when it wears off.
              Fired = false;
            }
            foreach (var i in TargetEffects) {
              if (i) {
                CardEffectBase baseeffect = i.GetComponent<CardEffectBase> ();
                if (baseeffect)
                  baseeffect.SendMessage (Message);
                // Spawned effects that share the listed effect's Targeting Id also get the
                // message; gg != i keeps the listed one from receiving it twice.
                var targets = Engine.GetSpawnedEffects ();
                foreach (var g in targets) {
                  var gg = g.GetComponent<Targeting> ();
                  if (gg && gg != i && gg.Id == i.Id) {
                    var baseeffect2 = g.GetComponent<CardEffectBase> ();
                    if (baseeffect2)
                      baseeffect2.SendMessage (Message);
                  }
                }
              }
            }
            break;
        }
      }
    } else {
      Debug.LogError ("Missing Engine and/or Card");
    }
  }
}
