// Stand-in for UnityEngine.Timeline (engine not available here): timelines hold tracks, tracks hold clips, and
// CreatePlayable builds a track mixer per track with one input per clip.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    /// <summary>
    /// Only None and Blending are defined. Blending keeps Unity's value of 16, but Unity's other
    /// caps, such as Looping and ClipIn, are absent.
    /// </summary>
    [Flags]
    public enum ClipCaps
    {
        None = 0,
        Blending = 1 << 4
    }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    public interface IPropertyCollector
    {
    }

    [Serializable]
    public class TimelineClip
    {
        public PlayableAsset asset;
        public double start;
        public double duration;

        public double end
        {
            get { return start + duration; }
        }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        [SerializeField]
        private List<TimelineClip> clips = new List<TimelineClip>();

        public IEnumerable<TimelineClip> GetClips()
        {
            return clips;
        }

        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            return Playable.Create(graph, inputCount);
        }

        // Gathering is for editor preview only; at run time there is nothing to collect.
        public virtual void GatherProperties(PlayableDirector director, IPropertyCollector driver)
        {
        }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            Playable mixer = CreateTrackMixer(graph, owner, clips.Count);
            mixer.Node.Tag = this;
            for (int i = 0; i < clips.Count; i++)
            {
                if (clips[i].asset == null)
                {
                    continue;
                }
                Playable clipPlayable = clips[i].asset.CreatePlayable(graph, owner);
                clipPlayable.Node.Tag = clips[i];
                graph.Connect(clipPlayable, mixer, i, 0f);
            }
            return mixer;
        }
    }

    // Timeline's own track for clips of any playable asset; it binds to nothing.
    public class PlayableTrack : TrackAsset
    {
    }

    public class TimelineAsset : PlayableAsset
    {
        [SerializeField]
        private List<TrackAsset> tracks = new List<TrackAsset>();

        /// <summary>
        /// This is always the latest clip end across all tracks, or 0 when there are no clips.
        /// Unity's TimelineAsset can instead keep a fixed length set by its duration mode.
        /// </summary>
        public double duration
        {
            get
            {
                double end = 0;
                foreach (TrackAsset track in tracks)
                {
                    foreach (TimelineClip clip in track.GetClips())
                    {
                        end = Math.Max(end, clip.end);
                    }
                }
                return end;
            }
        }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            Playable root = Playable.Create(graph, tracks.Count);
            for (int i = 0; i < tracks.Count; i++)
            {
                graph.Connect(tracks[i].CreatePlayable(graph, owner), root, i, 1f);
            }
            return root;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public Color color { get; }
        public TrackColorAttribute(float r, float g, float b) { color = new Color(r, g, b); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public Type inspectedType { get; }
        public TrackClipTypeAttribute(Type clipClass) { inspectedType = clipClass; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public Type type { get; }
        public TrackBindingTypeAttribute(Type type) { this.type = type; }
    }
}
