// Stand-in for PlayMaker's Fsm, FsmState, FsmTransition and FsmEvent (package not available here):
// plain state/transition data filled in code, and Event() following a transition. A running FSM (PlayMakerFSM
// enabled) enters states, runs their actions each frame, and sends FINISHED once every action has finished.
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    [Serializable]
    public class Fsm
    {
        public string Name = string.Empty;
        public string StartState = string.Empty;
        public FsmState[] States = new FsmState[0];
        public FsmTransition[] GlobalTransitions = new FsmTransition[0];

        [NonSerialized]
        private MonoBehaviour owner;
        [NonSerialized]
        private string activeStateName;

        public Fsm()
        {
        }

        public Fsm(string name, string startState, FsmState[] states, params FsmTransition[] globalTransitions)
        {
            Name = name;
            StartState = startState;
            States = states ?? new FsmState[0];
            GlobalTransitions = globalTransitions ?? new FsmTransition[0];
        }

        public MonoBehaviour Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        public GameObject GameObject
        {
            get { return owner != null ? owner.gameObject : null; }
        }

        public string ActiveStateName
        {
            get { return activeStateName ?? StartState; }
        }

        public FsmState GetState(string stateName)
        {
            if (States != null)
            {
                foreach (FsmState state in States)
                {
                    if (state != null && state.Name == stateName)
                    {
                        return state;
                    }
                }
            }
            return null;
        }

        // Global transitions win over the active state's own; an event with no transition changes nothing.
        public void Event(string eventName)
        {
            FsmTransition found = Find(GlobalTransitions, eventName);
            if (found == null)
            {
                FsmState active = GetState(ActiveStateName);
                found = active != null ? Find(active.Transitions, eventName) : null;
            }
            if (found != null)
            {
                // Leaving the old state runs no exit step here, and FsmStateAction has no OnExit
                // in this stub, unlike PlayMaker, which calls OnExit on the leaving state's
                // actions.
                activeStateName = found.ToState;
                if (running)
                {
                    EnterState();
                }
            }
        }

        [NonSerialized]
        private bool running;

        public void Start()
        {
            running = true;
            EnterState();
        }

        // Enters the active state: each action's OnEnter in order, until one of them changes the state.
        private void EnterState()
        {
            FsmState state = GetState(ActiveStateName);
            if (state == null)
            {
                return;
            }
            foreach (FsmStateAction action in state.Actions)
            {
                action.Enter(this);
                if (GetState(ActiveStateName) != state)
                {
                    return;
                }
            }
            CheckFinished(state);
        }

        public void Update()
        {
            FsmState state = running ? GetState(ActiveStateName) : null;
            if (state == null)
            {
                return;
            }
            foreach (FsmStateAction action in state.Actions)
            {
                if (!action.Finished)
                {
                    action.OnUpdate();
                }
                if (GetState(ActiveStateName) != state)
                {
                    return;
                }
            }
            CheckFinished(state);
        }

        private void CheckFinished(FsmState state)
        {
            if (state.Actions.Length > 0 && Array.TrueForAll(state.Actions, a => a.Finished))
            {
                Event("FINISHED");
            }
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent != null)
            {
                Event(fsmEvent.Name);
            }
        }

        private static FsmTransition Find(FsmTransition[] transitions, string eventName)
        {
            if (transitions != null)
            {
                foreach (FsmTransition transition in transitions)
                {
                    if (transition != null && transition.EventName == eventName)
                    {
                        return transition;
                    }
                }
            }
            return null;
        }
    }

    [Serializable]
    public class FsmState
    {
        public string Name = string.Empty;
        public FsmTransition[] Transitions = new FsmTransition[0];
        public FsmStateAction[] Actions = new FsmStateAction[0];

        public FsmState()
        {
        }

        public FsmState(string name, params FsmTransition[] transitions)
        {
            Name = name;
            Transitions = transitions ?? new FsmTransition[0];
        }
    }

    [Serializable]
    public class FsmTransition
    {
        public string EventName = string.Empty;
        public string ToState = string.Empty;

        public FsmTransition()
        {
        }

        public FsmTransition(string eventName, string toState)
        {
            EventName = eventName;
            ToState = toState;
        }
    }

    [Serializable]
    public class FsmEvent
    {
        public string Name;

        public FsmEvent(string name)
        {
            Name = name;
        }
    }

    public static class FsmTime
    {
        public static float RealtimeSinceStartup
        {
            get { return Time.realtimeSinceStartup; }
        }
    }
}
