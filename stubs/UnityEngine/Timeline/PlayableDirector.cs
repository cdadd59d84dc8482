// Stand-in for UnityEngine.Playables.PlayableDirector (engine not available here): Play builds the asset's graph
// and each Update advances time, weights timeline clips 1 inside their span and 0 outside, and processes every
// active behaviour with its track's binding; at the end of a timeline it stops. Bindings saved with the object
// (sceneBindings) name a GameObject; the track gets its component of the track's binding type.
using System;
using System.Collections.Generic;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Unity's PlayableDirector derives from Behaviour, not MonoBehaviour.
    /// </summary>
    public class PlayableDirector : MonoBehaviour, IExposedPropertyTable
    {
        [SerializeField]
        private PlayableAsset asset;
        [Serializable]
        public class SceneBinding
        {
            public Object track;
            public Object value;
        }

        [SerializeField]
        private List<SceneBinding> sceneBindings = new List<SceneBinding>();
        private readonly Dictionary<string, Object> references = new Dictionary<string, Object>();
        private PlayableGraph graph;
        private Playable root;

        public double time { get; set; }
        public PlayState state { get; private set; }

        // A new asset drops the running graph; the next Play builds it again.
        public PlayableAsset playableAsset
        {
            get { return asset; }
            set
            {
                if (asset != value)
                {
                    DestroyGraph();
                    time = 0;
                }
                asset = value;
            }
        }

        public double duration
        {
            get
            {
                TimelineAsset timeline = asset as TimelineAsset;
                return timeline != null ? timeline.duration : double.PositiveInfinity;
            }
        }

        public void Play()
        {
            if (asset == null)
            {
                return;
            }
            if (graph == null)
            {
                graph = new PlayableGraph(this);
                root = asset.CreatePlayable(graph, gameObject);
                foreach (PlayableNode node in graph.Nodes.ToArray())
                {
                    node.Behaviour?.OnGraphStart(new Playable(node));
                }
            }
            state = PlayState.Playing;
            foreach (PlayableNode node in graph.Nodes.ToArray())
            {
                if (!(node.Tag is TimelineClip))
                {
                    SetPlaying(node, true);
                }
            }
        }

        public void Pause()
        {
            if (graph != null)
            {
                foreach (PlayableNode node in graph.Nodes.ToArray())
                {
                    SetPlaying(node, false);
                }
            }
            state = PlayState.Paused;
        }

        public void Stop()
        {
            DestroyGraph();
            time = 0;
        }

        public Object GetGenericBinding(Object key)
        {
            if (key == null)
            {
                return null;
            }
            SceneBinding saved = sceneBindings.Find(b => b.track == key);
            TrackBindingTypeAttribute type = (TrackBindingTypeAttribute)Attribute.GetCustomAttribute(key.GetType(), typeof(TrackBindingTypeAttribute));
            return saved?.value is GameObject go && type != null && typeof(Component).IsAssignableFrom(type.type) ? go.GetComponent(type.type) : saved?.value;
        }

        public void SetReferenceValue(string id, Object value)
        {
            references[id] = value;
        }

        public Object GetReferenceValue(string id, out bool idValid)
        {
            idValid = references.TryGetValue(id, out Object value);
            return value;
        }

        public void ClearReferenceValue(string id)
        {
            references.Remove(id);
        }

        private void Update()
        {
            if (graph == null || state != PlayState.Playing)
            {
                return;
            }
            float dt = Time.deltaTime;
            time += dt;
            bool ended = time >= duration;
            if (ended)
            {
                time = duration;
            }
            PlayableGraph current = graph;
            Process(root.Node, null, 1f, dt, current);
            if (ended && graph == current)
            {
                Stop();
            }
        }

        private void OnDestroy()
        {
            DestroyGraph();
        }

        private void Process(PlayableNode node, object playerData, float weight, float dt, PlayableGraph current)
        {
            if (node == null)
            {
                return;
            }
            if (node.Tag is TrackAsset track)
            {
                playerData = GetGenericBinding(track);
            }
            for (int i = 0; i < node.Inputs.Count; i++)
            {
                PlayableNode input = node.Inputs[i];
                if (input == null)
                {
                    continue;
                }
                if (input.Tag is TimelineClip clip)
                {
                    node.Weights[i] = time >= clip.start && time < clip.end ? 1f : 0f;
                    SetPlaying(input, node.Weights[i] > 0f);
                }
                if (node.Weights[i] > 0f || !(input.Tag is TimelineClip))
                {
                    Process(input, playerData, node.Weights[i], dt, current);
                }
                if (graph != current)
                {
                    return;
                }
            }
            if (node.Behaviour != null)
            {
                FrameData info = new FrameData { deltaTime = dt, weight = weight };
                node.Behaviour.PrepareFrame(new Playable(node), info);
                node.Behaviour.ProcessFrame(new Playable(node), info, playerData);
            }
        }

        private void SetPlaying(PlayableNode node, bool playing)
        {
            if (node.Playing == playing)
            {
                return;
            }
            node.Playing = playing;
            FrameData info = new FrameData { deltaTime = 0f, weight = playing ? 1f : 0f };
            if (playing)
            {
                node.Behaviour?.OnBehaviourPlay(new Playable(node), info);
            }
            else
            {
                node.Behaviour?.OnBehaviourPause(new Playable(node), info);
            }
        }

        private void DestroyGraph()
        {
            if (graph == null)
            {
                state = PlayState.Paused;
                return;
            }
            PlayableGraph old = graph;
            graph = null;
            state = PlayState.Paused;
            foreach (PlayableNode node in old.Nodes)
            {
                SetPlaying(node, false);
                node.Behaviour?.OnGraphStop(new Playable(node));
                node.Behaviour?.OnPlayableDestroy(new Playable(node));
            }
        }
    }
}
