// Stand-in for the Unity engine: legacy Animation component; keeps its clips and what plays, moves nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Animation : Behaviour, System.Collections.IEnumerable
	{
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
		public AnimationClip clip { get; set; }
		public WrapMode wrapMode { get; set; }
		public AnimationCullingType cullingType { get; set; }
		public AnimationState this[string name] => states.TryGetValue(name, out var s) ? s : null;
		public bool isPlaying { get { foreach (var s in states.Values) if (s.enabled) return true; return false; } }
		public bool IsPlaying(string name) => states.TryGetValue(name, out var s) && s.enabled;
		public void AddClip(AnimationClip clip, string newName) { states[newName] = new AnimationState { name = newName, clip = clip }; }
		public bool Play() => clip != null ? Play(clip.name) : false;
		public bool Play(string animation)
		{
			if (!states.TryGetValue(animation, out var s)) { if (clip == null || clip.name != animation) return false; AddClip(clip, animation); s = states[animation]; }
			foreach (var o in states.Values) o.enabled = false;
			s.enabled = true; s.time = 0f;
			return true;
		}
		/// <summary>
		/// The mode is ignored: every other state is stopped, as with PlayMode.StopAll, where
		/// Unity's StopSameLayer stops only states on the same layer.
		/// </summary>
		public bool Play(PlayMode mode) => Play();
		public void Stop() { foreach (var s in states.Values) { s.enabled = false; s.time = 0f; } }
		public void Stop(string name) { if (states.TryGetValue(name, out var s)) { s.enabled = false; s.time = 0f; } }
		public System.Collections.IEnumerator GetEnumerator() => new List<AnimationState>(states.Values).GetEnumerator();
		/// <summary>
		/// Does nothing; Unity applies the current states to the object here.
		/// </summary>
		public void Sample() { }
	}
}
