// Stand-in for the Unity engine: ParticleSystem; keeps its module settings and play state, emits nothing.
namespace UnityEngine
{
	public sealed class ParticleSystem : Component
	{
		public struct MinMaxCurve
		{
			public ParticleSystemCurveMode mode;
			public float constantMin, constantMax, curveMultiplier;
			public AnimationCurve curveMin, curveMax;
			public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
			public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
			public float constant { get => constantMax; set => constantMax = value; }
			public AnimationCurve curve { get => curveMax; set => curveMax = value; }
			public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
		}
		public struct Burst
		{
			public float time;
			public MinMaxCurve count;
			public int cycleCount;
			public float repeatInterval;
			public Burst(float time, float count) : this() { this.time = time; this.count = count; cycleCount = 1; }
		}
		public struct MainModule
		{
			readonly ParticleSystem ps;
			internal MainModule(ParticleSystem ps) { this.ps = ps; }
			public float duration { get => ps.duration; set => ps.duration = value; }
			public bool loop { get => ps.loop; set => ps.loop = value; }
			public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
			public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
			public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
			public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
			public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
			public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
			public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
		}
		public struct EmissionModule
		{
			readonly ParticleSystem ps;
			internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
			public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
			public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
			public MinMaxCurve rateOverDistance { get => ps.rateOverDistance; set => ps.rateOverDistance = value; }
			public int burstCount => ps.bursts.Length;
			public int GetBursts(Burst[] bursts) { int n = System.Math.Min(bursts.Length, ps.bursts.Length); System.Array.Copy(ps.bursts, bursts, n); return n; }
		}

		public struct ShapeModule
		{
			readonly ParticleSystem ps;
			internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
			public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
			public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
			public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
		}

		bool shapeEnabled = true;
		float shapeRadius = 1f, shapeAngle = 25f;
		float duration = 5f, simulationSpeed = 1f;
		bool loop = true, playOnAwake = true, emissionEnabled = true;
		MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startDelay = 0f, rateOverTime = 10f, rateOverDistance = 0f;
		int maxParticles = 1000;
		Burst[] bursts = new Burst[0];
		bool playing, paused;
		float startTime;

		public MainModule main => new MainModule(this);
		public EmissionModule emission => new EmissionModule(this);
		public ShapeModule shape => new ShapeModule(this);
		public uint randomSeed { get; set; }
		/// <summary>
		/// time here is only a stored value that does not advance while playing, unlike Unity,
		/// where it is the running playback position.
		/// </summary>
		public float time { get; set; }
		public bool isPlaying => playing && !paused && (loop || Time.time - startTime < duration + startLifetime.constantMax);
		public bool isEmitting => isPlaying && (loop || Time.time - startTime < duration);
		public bool isPaused => paused;
		public bool IsAlive() => IsAlive(true);
		public bool IsAlive(bool withChildren)
		{
			if (isPlaying || paused) return true;
			if (withChildren) foreach (var c in Children()) if (c.IsAlive(false)) return true;
			return false;
		}
		public void Play() => Play(true);
		public void Play(bool withChildren) { playing = true; paused = false; startTime = Time.time - time; if (withChildren) foreach (var c in Children()) c.Play(false); }
		public void Stop() => Stop(true);
		/// <summary>
		/// Stopping here ends IsAlive at once; Unity's default Stop only halts emission, so the
		/// system stays alive until its particles die.
		/// </summary>
		public void Stop(bool withChildren) { playing = false; paused = false; time = 0f; if (withChildren) foreach (var c in Children()) c.Stop(false); }
		public void Pause() { paused = true; }
		public void Clear() => Clear(true);
		public void Clear(bool withChildren) { }
		/// <summary>
		/// No particles are added here, unlike Unity, which emits count particles at once.
		/// </summary>
		public void Emit(int count) { }
		public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { time = restart ? t : time + t; paused = true; playing = true; startTime = Time.time - time; }
		System.Collections.Generic.IEnumerable<ParticleSystem> Children() { foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) yield return c; }
	}
}
