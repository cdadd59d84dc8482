/*
 * Plays a transformation by hiding the performer's skinned mesh while this action's own Animator
 * runs, then showing the mesh again near the end of that animation. Init moves straight to
 * PerformingAction and fires Begin. The action cannot finish until the mesh is visible again, and
 * cleanup destroys the action's GameObject.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector (true)]
public class TransformAction : ActionBase
{
    SkinnedMeshRenderer SMR;
    Animator TweenAnimator;
    
	public override void Init (Performer performer, List<Performer> targets)
	{
		base.Init (performer, targets);

        SMR = Performer.GetComponentInChildren<SkinnedMeshRenderer>();
        TweenAnimator = GetComponent<Animator>();

        CurrentState = State.PerformingAction;
        ActionEvent("Begin");
	}

    public override void Update()
    {
        base.Update();

        if (CurrentState == State.PerformingAction)
        {
            if (!SMR.enabled)
            {
                if (TweenAnimator)
                {
                    // At 97% of the current layer-0 state, the performer's mesh is shown and the
                    // performer is forced into Appear. The tween's own skinned mesh is then hidden
                    // so that only one mesh is visible.
                    if (TweenAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.97f)
                    {
                        if (SMR)
                        {
                            SMR.enabled = true;
                            var performer = SMR.GetComponentInParent<Performer>();
                            if (performer)
                            {
                                performer.ForceState("Appear");
                            }
                            var tweener = TweenAnimator.GetComponentInChildren<SkinnedMeshRenderer>();
                            tweener.enabled = false;
                        }
                    }
                }
            }
        }

    }
    protected override void OnStateChanged (State old_state, State new_state)
	{
        base.OnStateChanged (old_state, new_state);
		switch(new_state)
        {
            case State.Charging:
                break;
            case State.PerformingAction:
                if (SMR)
                    SMR.enabled = false;

                break;
            case State.ShutingDown:
                break;
            case State.CleaningUp:
                CleanUp ();
                break;
        }
 	}
    
    public void EnableProp (string name)
    {
        SetPropEnabled (name, true);
    }

    /// <summary>
    /// Waits for both the base finish condition and the performer's mesh to be re-enabled by
    /// Update.
    /// </summary>
    public override bool IsReadyToFinishPerformingAction()
    {
        if (CanFinish() && SMR.enabled)
            return true;

        return false;
    }

    public override bool ActionEvent(string name)
    {
        bool res = base.ActionEvent(name);
        return res;
    }

	public override void CleanUp ()
	{
        base.CleanUp();

        // The action object is destroyed after base cleanup, so nothing should use it afterwards.
        Object.Destroy(this.gameObject);
	}

}
