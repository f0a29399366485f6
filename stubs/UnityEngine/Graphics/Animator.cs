// Stand-in for the Unity engine: Animator; keeps parameters and the state last played. With no state machine here,
// every state lasts one second (normalizedTime grows by 1 per second times speed) and never transitions on its own.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animator : Behaviour
	{
		readonly Dictionary<int, float> floats = new Dictionary<int, float>();
		readonly Dictionary<int, int> ints = new Dictionary<int, int>();
		readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
		readonly HashSet<int> triggers = new HashSet<int>();
		int stateHash, shortHash;
		float stateStart, stateOffset;
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public Avatar avatar { get; set; }
		public AnimatorCullingMode cullingMode { get; set; }
		public AnimatorUpdateMode updateMode { get; set; }
		public float speed { get; set; } = 1f;
		public bool isInitialized => runtimeAnimatorController != null;

		public static int StringToHash(string name)
		{
			unchecked { uint h = 2166136261; foreach (var c in name ?? "") { h ^= c; h *= 16777619; } return (int)h; }
		}
		float Now => updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTime : Time.time;
		public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash("Base Layer." + stateName), layer, normalizedTime, StringToHash(stateName));
		public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(stateNameHash, layer, normalizedTime, stateNameHash);
		/// <summary>
		/// The layer argument is ignored. One state is kept for all layers, and
		/// GetCurrentAnimatorStateInfo returns it whatever layerIndex it is given, whereas Unity
		/// keeps a state per layer.
		/// </summary>
		void Play(int full, int layer, float normalizedTime, int shortName)
		{
			bool same = full == stateHash;
			stateHash = full; shortHash = shortName;
			if (!float.IsNegativeInfinity(normalizedTime)) { stateOffset = normalizedTime; stateStart = Now; }
			else if (!same) { stateOffset = 0f; stateStart = Now; }
		}
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			return new AnimatorStateInfo(stateHash, shortHash, stateOffset + (Now - stateStart) * speed, 1f);
		}
		/// <summary>
		/// Does nothing, so normalizedTime follows the clock alone; Unity's Update steps the
		/// animator by deltaTime.
		/// </summary>
		public void Update(float deltaTime) { }
		public void Rebind() { stateHash = shortHash = 0; stateStart = Now; stateOffset = 0f; }

		public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
		public void SetFloat(int id, float value) => floats[id] = value;
		public float GetFloat(string name) => floats.TryGetValue(StringToHash(name), out var v) ? v : 0f;
		public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
		public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
		public void SetInteger(int id, int value) => ints[id] = value;
		public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
		public void SetBool(int id, bool value) => bools[id] = value;
		public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out var v) && v;
		public void SetTrigger(string name) => triggers.Add(StringToHash(name));
		public void SetTrigger(int id) => triggers.Add(id);
		public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
		public void ResetTrigger(int id) => triggers.Remove(id);
	}
}
