// Stand-in for Unity's Playables and animation playables: the graph is kept; sampling moves nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        GameTime = 1,
        Manual = 3,
    }

    internal sealed class GraphData
    {
        internal string name;
        internal bool valid = true;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableOutput> outputs = new List<PlayableOutput>();
    }

    internal sealed class PlayableData
    {
        internal bool valid = true;
        internal double time;
        internal object payload;
    }

    public struct PlayableGraph
    {
        internal GraphData m_Data;
        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new GraphData { name = name } };

        public bool IsValid() => m_Data != null && m_Data.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => m_Data.mode = value;
        public PlayableOutput GetOutput(int index) => m_Data.outputs[index];
        public void Evaluate() { }
    }

    public struct Playable
    {
        internal PlayableData m_Data;
    }

    public struct PlayableOutput
    {
        internal PlayableGraph m_Graph;
        internal string m_Name;
        internal object m_Target;
        internal Playable m_Source;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal Playable m_Playable;

        /// <summary>
        /// The graph argument is ignored here, whereas Unity creates the playable inside that
        /// graph, so this playable belongs to no graph.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { m_Playable = new Playable { m_Data = new PlayableData { payload = clip } } };
        public void SetTime(double value) => m_Playable.m_Data.time = value;

        public void Destroy()
        {
            if (m_Playable.m_Data != null)
            {
                m_Playable.m_Data.valid = false;
            }
        }
    }

    public struct AnimationPlayableOutput
    {
        private int m_Index;
        private PlayableGraph m_Graph;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph.m_Data.outputs.Add(new PlayableOutput { m_Graph = graph, m_Name = name, m_Target = target });
            return new AnimationPlayableOutput { m_Graph = graph, m_Index = graph.m_Data.outputs.Count - 1 };
        }

        public void SetSourcePlayable<T>(T value) where T : struct
        {
            PlayableOutput o = m_Graph.m_Data.outputs[m_Index];
            o.m_Source = value is AnimationClipPlayable a ? a.m_Playable : (value is Playable p ? p : default);
            m_Graph.m_Data.outputs[m_Index] = o;
        }

        public static explicit operator AnimationPlayableOutput(PlayableOutput output)
        {
            // The output is looked up again by name and target, so of two outputs sharing both,
            // the first is used, and no match gives index -1; Unity's cast keeps the output's own
            // handle.
            int index = output.m_Graph.m_Data.outputs.FindIndex(o => o.m_Name == output.m_Name && ReferenceEquals(o.m_Target, output.m_Target));
            return new AnimationPlayableOutput { m_Graph = output.m_Graph, m_Index = index };
        }
    }
}
