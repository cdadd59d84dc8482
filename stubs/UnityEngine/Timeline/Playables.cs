// Stand-in for UnityEngine.Playables (engine not available here): a small graph of behaviour nodes with weighted
// inputs, built by playable assets and walked frame by frame by PlayableDirector.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Unity's PlayableGraph is a struct made by PlayableGraph.Create. Here it is a class, so it
    /// can be null and is compared by reference.
    /// </summary>
    public class PlayableGraph
    {
        private readonly IExposedPropertyTable resolver;
        internal readonly List<PlayableNode> Nodes = new List<PlayableNode>();

        public PlayableGraph(IExposedPropertyTable resolver = null)
        {
            this.resolver = resolver;
        }

        public IExposedPropertyTable GetResolver()
        {
            return resolver;
        }

        public void Connect(Playable source, Playable destination, int destinationInputPort, float weight)
        {
            PlayableNode dest = destination.Node;
            while (dest.Inputs.Count <= destinationInputPort)
            {
                dest.Inputs.Add(null);
                dest.Weights.Add(0f);
            }
            dest.Inputs[destinationInputPort] = source.Node;
            dest.Weights[destinationInputPort] = weight;
        }
    }

    internal class PlayableNode
    {
        public PlayableBehaviour Behaviour;
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public object Tag;
        public bool Playing;
        public PlayableGraph Graph;
    }

    public struct Playable
    {
        internal PlayableNode Node;

        internal Playable(PlayableNode node)
        {
            Node = node;
        }

        /// <summary>
        /// This stays true after the director drops the graph, because nodes are never cleared. In
        /// Unity a playable stops being valid once its graph is destroyed.
        /// </summary>
        public bool IsValid()
        {
            return Node != null;
        }

        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new Playable(NewNode(graph, null, inputCount));
        }

        internal static PlayableNode NewNode(PlayableGraph graph, PlayableBehaviour behaviour, int inputCount)
        {
            PlayableNode node = new PlayableNode { Behaviour = behaviour, Graph = graph };
            for (int i = 0; i < inputCount; i++)
            {
                node.Inputs.Add(null);
                node.Weights.Add(0f);
            }
            graph.Nodes.Add(node);
            return node;
        }
    }

    public struct ScriptPlayable<T> where T : PlayableBehaviour, new()
    {
        internal PlayableNode Node;

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            return Wrap(graph, new T(), inputCount);
        }

        // The template's field values are copied into a new behaviour, so each playable has its own.
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            return Wrap(graph, template != null ? (T)template.CloneBehaviour() : new T(), inputCount);
        }

        private static ScriptPlayable<T> Wrap(PlayableGraph graph, T behaviour, int inputCount)
        {
            ScriptPlayable<T> playable = new ScriptPlayable<T> { Node = Playable.NewNode(graph, behaviour, inputCount) };
            behaviour.OnPlayableCreate(playable);
            return playable;
        }

        public T GetBehaviour()
        {
            return Node != null ? (T)Node.Behaviour : null;
        }

        public static implicit operator Playable(ScriptPlayable<T> playable)
        {
            return new Playable(playable.Node);
        }

        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            if (playable.Node != null && !(playable.Node.Behaviour is T))
            {
                throw new InvalidCastException("Playable does not hold a " + typeof(T).Name);
            }
            return new ScriptPlayable<T> { Node = playable.Node };
        }
    }

    public static class PlayableExtensions
    {
        public static PlayableGraph GetGraph(this Playable playable)
        {
            return playable.Node?.Graph;
        }

        public static int GetInputCount(this Playable playable)
        {
            return playable.Node != null ? playable.Node.Inputs.Count : 0;
        }

        public static float GetInputWeight(this Playable playable, int inputIndex)
        {
            return playable.Node.Weights[inputIndex];
        }

        public static Playable GetInput(this Playable playable, int inputIndex)
        {
            return new Playable(playable.Node.Inputs[inputIndex]);
        }
    }

    /// <summary>
    /// Unity's FrameData has more fields, such as the frame id and evaluation type, while only
    /// deltaTime and weight exist here.
    /// </summary>
    public struct FrameData
    {
        public float deltaTime { get; internal set; }
        public float weight { get; internal set; }
    }

    public enum PlayState
    {
        Paused,
        Playing
    }

    public abstract class PlayableBehaviour
    {
        public virtual void OnGraphStart(Playable playable) { }
        public virtual void OnGraphStop(Playable playable) { }
        public virtual void OnPlayableCreate(Playable playable) { }
        public virtual void OnPlayableDestroy(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void PrepareFrame(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }

        internal PlayableBehaviour CloneBehaviour()
        {
            return (PlayableBehaviour)MemberwiseClone();
        }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }
}
