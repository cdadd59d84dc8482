/*
 * Mirrors a PlayMaker FSM's states and transitions as dictionaries and drives them itself, moving
 * the current state along the transition that matches each event sent to SendEvent. Init builds
 * the table once and makes the start state current. From then on, every state change and every
 * event is broadcast by SendMessage to the observer GameObjects, which include this one. Destroyed
 * observers are pruned each frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;

[RequireComponent(typeof(PlayMakerFSM))]
[AdvancedInspector.AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class StateMachine : MonoBehaviour
{
    /// <summary>
    /// Message payload for observers' OnStateMachineStateChange; From and EventTrigger are empty
    /// for the first switch to the start state.
    /// </summary>
    public class StateChange
    {
        public string FSM;
        public string From;
        public string To;
        public string EventTrigger;
        public StateChange(string fsm, string f, string t, string e )
        {
            this.FSM = fsm;
            this.From = f;
            this.To = t;
            this.EventTrigger = e;
        }
    }

    public PlayMakerFSM FSM;
    public string FinalState;

    List<GameObject> _Observers;
    /// <summary>
    /// Maps each state name to a table from event name to target state name.
    /// </summary>
    Dictionary<string,Dictionary<string,string>> _SM;
    string _CurrentStateName;
    Dictionary<string,string> _CurrentState;
    bool _Started = false;

    [AdvancedInspector.Inspect]
    [AdvancedInspector.ReadOnly]
    public string CurrentState
    {
        get
        {
            return _CurrentStateName;
        }
    }

    public List<GameObject> Observers
    {
        get
        {
            return _Observers;
        }
        set
        {
            _Observers = value;
        }
    }

    /// <summary>
    /// Before Init, the table is rebuilt from the FSM on every read.
    /// </summary>
    public List<string> States
    {
        get
        {
            if (_Started)
            {
                return _SM.Keys.ToList();
            }
            else
            {
                Dictionary<string, Dictionary<string, string>> sm = BuildStateMachine();
                return sm.Keys.ToList();    
            }
            
        }
    }

    /// <summary>
    /// Editor reset hook: finds the required PlayMakerFSM and disables it. Here the FSM is only
    /// read for its states and transitions.
    /// </summary>
    void Reset()
    {
        FSM = GetComponent<PlayMakerFSM>();
        FSM.enabled = false;
    }

    Dictionary<string,Dictionary<string,string>> BuildStateMachine()
    {
        Dictionary<string,Dictionary<string,string>> SM=new Dictionary<string, Dictionary<string, string>>();
        foreach( FsmState st in FSM.Fsm.States )
        {
            Dictionary<string,string> ns = new Dictionary<string, string>();
            foreach( FsmTransition transition  in st.Transitions)
            {
                ns[transition.EventName]=transition.ToState;
            }
                
            // Global transitions are merged into every state and overwrite a local transition with
            // the same event name.
            foreach (FsmTransition transition in FSM.Fsm.GlobalTransitions)
            {
                ns[transition.EventName] = transition.ToState;
            }
            SM[st.Name] = ns;
        }
        return SM;
    }

    // Use this for initialization
    void Awake()
    {
        _Observers = new List<GameObject>();
    }

    void Start()
    {
        Init();
    }

    public void Init()
    {
        // Repeated calls are ignored, so Start after an explicit Init neither rebuilds the table
        // nor adds this object twice.
        if (!_Started)
        {
            _Started = true;
            _SM = BuildStateMachine();
            _Observers.Add(this.gameObject);
            SwitchToState(string.Empty, FSM.Fsm.StartState, string.Empty);
        }
    }

    void SwitchToState(string from, string to, string e)
    {
        _CurrentStateName = to;
        // The target must be a state name in the table, or the dictionary indexer throws
        // KeyNotFoundException.
        _CurrentState = _SM[to];
        foreach (GameObject go in _Observers)
        {
            go.SendMessage("OnStateMachineStateChange", new StateChange( FSM.Fsm.Name, from, to, e),SendMessageOptions.DontRequireReceiver);
        }
    }

    public bool HasTransition(string e)
    {
        if (this._CurrentState != null && this._CurrentState.ContainsKey(e))
        {
            return true;
        }
        return false;
    }
        
    public void SendEvent(string e)
    {
        // Observers hear about the event before any transition, even when the current state has no
        // transition for it.
        foreach (GameObject go in _Observers)
        {
            go.SendMessage("OnStateMachineReceiveEvent", e, SendMessageOptions.DontRequireReceiver);
        }

        // Before Init, _CurrentState is null, so events are only logged as missing transitions.
        if (_CurrentState!=null && _CurrentState.ContainsKey(e))
        {
            SwitchToState(_CurrentStateName, _CurrentState[e],e);
        }
        else
        {
            Debug.LogWarning(string.Format("State Machine: {0} has no transition for {1} with event {2}",this.name,_CurrentStateName,e));
        }
    }

    public System.Collections.IEnumerator SendEventNextFrame(string e)
    {
        // Defers the event to the end of the current frame; it must be run through StartCoroutine.
        yield return new WaitForEndOfFrame();
        SendEvent(e);
    }

    // Update is called once per frame
    void Update()
    {
        // Unity's overloaded null check also matches destroyed GameObjects, so they stop receiving
        // messages.
        this._Observers.RemoveAll(x => x == null);
    }
}
