using System.Collections.Generic;
using UnityEngine;

//It caches the current animator state and notifies when it changes
//Controlling animations directly in Performer has proved a bit error prone. It gets a bit confusing to keep track
//Of what animations are playing or pending probably. This is supposed to make it a little cleaner

//To use it, just inherit from this and override OnAnimationStateChanged() etc.

//You MUST call base.Update() for this to work! 
public abstract class AnimationStateManager : MonoBehaviour
{
    protected Animator Animator;

    protected int DefaultLayer;
    protected int CurrentAnimationStateID;
    protected int DefaultStateID;
    
    //Debugging
    Dictionary<int, string> LookUpTable;


    protected abstract void OnAnimationStateChanged(int prev_state, int new_state);

    public virtual void Awake()
    {
        DefaultLayer = 0;

        Animator = GetComponent<Animator>();
        if (Animator)
        {
            // Whatever state is current at Awake becomes the idle state that IsIdle compares
            // against.
            DefaultStateID = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
            CurrentAnimationStateID = DefaultStateID;
        }

        LookUpTable = new Dictionary<int, string>();
    }

    //Helper functions
    protected int RegisterState(string name)
    {
        int state_id = Animator.StringToHash(name);

        if (LookUpTable.ContainsKey(state_id))
        {
            Debug.LogError("Registering state twice");
        }
        else
        {
            LookUpTable[state_id] = name;
        }

        return state_id;
    }

    protected string GetStateName(int state_id)
    {
        if (LookUpTable.ContainsKey(state_id))
        {
            return LookUpTable[state_id];
        }
        // An unregistered state falls back to its hash as text.
        return state_id.ToString();
    }

    public virtual void Update()
    {
        // Throws if there is no Animator, while Awake and IsInState check for one.
        int current_animator_state = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
        if (CurrentAnimationStateID != current_animator_state)
        {
            // Called with the old ID before it is replaced, so the handler sees both values.
            OnAnimationStateChanged(CurrentAnimationStateID, current_animator_state);
            CurrentAnimationStateID = current_animator_state;
        }
    }

    public virtual void LateUpdate()
    {
    }


    //Override this to determine your own state rules
    public virtual bool IsInState(int state)
    {
        // A state counts only once any transition on the layer has finished.
        if (Animator && CurrentAnimationStateID == state && !Animator.IsInTransition(DefaultLayer))
        {
            return true;
        }
        return false;
    }

	public virtual bool IsIdle()
	{
        return IsInState(DefaultStateID);
	}

    //Triggers
    public virtual void SetTrigger(string trigger)
    {
        if (Animator)
        {
            Animator.SetTrigger(trigger);
        }
    }
}
