// Stand-in for PlayMaker's action base types and variables (package not available here): plain data holders;
// a running Fsm enters them (OnEnter) and updates them (OnUpdate) until Finish().
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; set; }
        public bool Finished { get; private set; }

        public GameObject Owner
        {
            get { return Fsm != null ? Fsm.GameObject : null; }
        }

        public void Finish()
        {
            Finished = true;
        }

        internal void Enter(Fsm fsm)
        {
            Fsm = fsm;
            Finished = false;
            OnEnter();
        }

        public virtual void Reset()
        {
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    public abstract class NamedVariable
    {
        public string Name { get; set; }
        public bool UseVariable { get; set; }
    }

    [Serializable]
    public class FsmFloat : NamedVariable
    {
        public float Value { get; set; }

        public static implicit operator FsmFloat(float value)
        {
            return new FsmFloat { Value = value };
        }
    }

    /// <summary>
    /// Unlike PlayMaker, whose FsmVector3 and FsmGameObject convert implicitly from Vector3 and
    /// GameObject, this stub declares no such conversion for either.
    /// </summary>
    [Serializable]
    public class FsmVector3 : NamedVariable
    {
        public Vector3 Value { get; set; }
    }

    [Serializable]
    public class FsmGameObject : NamedVariable
    {
        public GameObject Value { get; set; }
    }

    public enum OwnerDefaultOption
    {
        UseOwner,
        SpecifyGameObject
    }

    [Serializable]
    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; } = new FsmGameObject();
    }

    public enum ActionCategory
    {
        Physics,
        StateMachine,
        Vector3
    }

    public enum UIHint
    {
        Variable
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActionCategoryAttribute : Attribute
    {
        public ActionCategory Category { get; }
        public ActionCategoryAttribute(ActionCategory category) { Category = category; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class TooltipAttribute : Attribute
    {
        public string Text { get; }
        public TooltipAttribute(string text) { Text = text; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RequiredFieldAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UIHintAttribute : Attribute
    {
        public UIHint Hint { get; }
        public UIHintAttribute(UIHint hint) { Hint = hint; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CheckForComponentAttribute : Attribute
    {
        public Type Type { get; }
        public CheckForComponentAttribute(Type type) { Type = type; }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    // Caches the component T found on the last GameObject passed to UpdateCache.
    public abstract class ComponentAction<T> : FsmStateAction where T : Component
    {
        private GameObject cachedGameObject;
        private T cachedComponent;

        protected Rigidbody rigidbody
        {
            get { return cachedComponent as Rigidbody; }
        }

        /// <summary>
        /// Finding no T on the object logs no warning in this stub, unlike PlayMaker, which logs a
        /// missing-component warning; both return false.
        /// </summary>
        protected bool UpdateCache(GameObject go)
        {
            if (go == null)
            {
                return false;
            }
            if (cachedComponent == null || cachedGameObject != go)
            {
                cachedComponent = go.GetComponent<T>();
                cachedGameObject = go;
            }
            return cachedComponent != null;
        }
    }
}
