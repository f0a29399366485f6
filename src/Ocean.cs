/*
 * Computes a height field made of four directional sine waves, optionally modulated by a second
 * set of four, for shaders and for the CPU. Inspector edits set a dirty flag, and the next Update
 * turns the direction angles into X and Z components and pushes all parameters as global shader
 * values. SampleHeight reads the same fields to get the water height at a point and time, damped
 * where the terrain is near the surface. ServerStart separately caches the shore spline data of
 * the Lake on the same object.
 */
using Kite;
using UnityEngine;

[ExecuteInEditMode]
public class Ocean : MonoBehaviourSingletonEditMode<Ocean>
{
	public bool applySecondaryWaveSet;

	public float dampingDepth;

	public Vector4 amplitudes;
	public Vector4 frequencies;
	public Vector4 speeds;
	[Tooltip("Wavefront movement direction in angle degrees.")]
	public Vector4 directions;
	private Vector4 directionsX;
	private Vector4 directionsZ;

	public Vector4 frequencies2;
	public Vector4 speeds2;
	[Tooltip("Wavefront movement direction in angle degrees.")]
	public Vector4 directions2;
	private Vector4 directionsX2;
	private Vector4 directionsZ2;

	public bool wavesEnabled = true;
	/// <summary>
	/// Per-wave exponents on the remapped sine: 1 keeps the sine shape, larger values narrow the
	/// crests and widen the troughs.
	/// </summary>
	public Vector4 k = Vector4.one;
	public Vector4 k2 = Vector4.one;


	internal SplineData shoreSplineData;
	
	/// <summary>
	/// Starts true so the first Update runs Init; SampleHeight uses offsetY and the direction
	/// vectors, so calls before that Update see zeros.
	/// </summary>
	private bool dirty = true;
	private float offsetY;
	
	void OnValidate()
	{
		dirty = true;
	}

	private void Update()
	{
		if (dirty)
			Init();
	}

	internal void ServerStart()
	{
		Lake lake = GetComponent<Lake>();
		Spline spline = lake.shoreSpline;
		if (spline)
		{
			spline.ServerStart();
			shoreSplineData = spline.data;
		}
	}

	void Init()
	{
		// Still water level for SampleHeight; moving the object later has no effect until dirty is
		// set again.
		offsetY = transform.position.y;

		CalculateDirectionVectors();
		SetVertexWaveShaderVariables();

		dirty = false;
	}

	private void CalculateDirectionVectors()
	{
		// Each component is one wave's angle turned into a direction; only x and z are kept, so
		// one Vector4 operation handles all four waves.
		directionsX = new Vector4(Angle.FromDegrees(directions.x).ToDir().x, Angle.FromDegrees(directions.y).ToDir().x, Angle.FromDegrees(directions.z).ToDir().x,
									 Angle.FromDegrees(directions.w).ToDir().x);
		directionsZ = new Vector4(Angle.FromDegrees(directions.x).ToDir().z, Angle.FromDegrees(directions.y).ToDir().z, Angle.FromDegrees(directions.z).ToDir().z,
									 Angle.FromDegrees(directions.w).ToDir().z);

		directionsX2 = new Vector4(Angle.FromDegrees(directions2.x).ToDir().x, Angle.FromDegrees(directions2.y).ToDir().x, Angle.FromDegrees(directions2.z).ToDir().x,
										Angle.FromDegrees(directions2.w).ToDir().x);
		directionsZ2 = new Vector4(Angle.FromDegrees(directions2.x).ToDir().z, Angle.FromDegrees(directions2.y).ToDir().z, Angle.FromDegrees(directions2.z).ToDir().z,
										Angle.FromDegrees(directions2.w).ToDir().z);
	}

	private void SetVertexWaveShaderVariables()
	{
		Utils.SetShaderKeyword("APPLY_SECONDARY_VERTEX_WAVE_SET", applySecondaryWaveSet);

		Shader.SetGlobalFloat("_VertexWaveOffsetY", transform.position.y);
		Shader.SetGlobalFloat("_VertexWaveDampingDepth", dampingDepth);

		// shader acts depending on the local waveScale parameter, we can pass it 0 and forget about it
		Shader.SetGlobalVector("_VertexWaveAmplitudes", wavesEnabled ? amplitudes : Vector4.zero);
		Shader.SetGlobalVector("_VertexWaveFrequencies", frequencies);
		Shader.SetGlobalVector("_VertexWaveSpeeds", speeds);
		Shader.SetGlobalVector("_VertexWaveDirectionsX", directionsX);
		Shader.SetGlobalVector("_VertexWaveDirectionsZ", directionsZ);
		Shader.SetGlobalVector("_VertexWaveK", k);

		Shader.SetGlobalVector("_VertexWaveFrequencies2", frequencies2);
		Shader.SetGlobalVector("_VertexWaveSpeeds2", speeds2);
		Shader.SetGlobalVector("_VertexWaveDirectionsX2", directionsX2);
		Shader.SetGlobalVector("_VertexWaveDirectionsZ2", directionsZ2);
		Shader.SetGlobalVector("_VertexWaveK2", k2);
	}
	
	internal float SampleHeight(Vec2 pos, float terrainHeight, float t, float waveScale)
	{
		float y = offsetY;
		if (wavesEnabled)
		{

			// Damping from water depth over the terrain: 0 at or above the surface, 1 at
			// dampingDepth or deeper. Example: level 10, terrain 8, dampingDepth 4 gives 0.5.
			float waveHeightInterpolation = Mathf.Clamp01((y - terrainHeight)/dampingDepth);

			float height = 0f;
			{
				// Phase per wave is minus frequency times the position projected on the direction,
				// plus time times speed; with positive frequency and speed, crests travel along
				// the direction.
				Vector4 modifier = Vector4.Scale(-directionsX * pos.x + -directionsZ * pos.z, frequencies) + t * speeds;

				Vector4 waveValue =  new Vector4(Mathf.Sin(modifier.x), Mathf.Sin(modifier.y), Mathf.Sin(modifier.z), Mathf.Sin(modifier.w));

				// Remaps each sine from -1..1 to 0..1 before the exponent, so Pow never gets a
				// negative base. Example: sine 0 gives 0.5, and with k 2 gives 0.25.
				Vector4 xx = new Vector4(Mathf.Pow((waveValue.x + 1) * 0.5f, k.x),
					Mathf.Pow((waveValue.y + 1) * 0.5f, k.y),
					Mathf.Pow((waveValue.z + 1) * 0.5f, k.z),
					Mathf.Pow((waveValue.w + 1) * 0.5f, k.w));

				// The second set has no amplitudes of its own; it multiplies the primary remapped
				// values, whose product stays in 0..1.
				if (applySecondaryWaveSet)
				{
					Vector4 modifier2 = Vector4.Scale(-directionsX2 * pos.x + -directionsZ2 * pos.z, frequencies2) + t * speeds2;

					Vector4 waveValue2 = new Vector4(Mathf.Sin(modifier2.x), Mathf.Sin(modifier2.y), Mathf.Sin(modifier2.z), Mathf.Sin(modifier2.w));

					Vector4 xx2 = new Vector4(Mathf.Pow((waveValue2.x + 1) * 0.5f, k2.x),
						Mathf.Pow((waveValue2.y + 1) * 0.5f, k2.y),
						Mathf.Pow((waveValue2.z + 1) * 0.5f, k2.z),
						Mathf.Pow((waveValue2.w + 1) * 0.5f, k2.w));

					// having different speeds for the 2 wavesets may result in unidirectional waves that do not offset each other, so the (xx*xx2) multiplication is not 100% accurate
					// but it's ok, it still gives a good local average in most cases
					height = Vector4.Dot(Vector4.Scale(xx, xx2) * 2f - Vector4.one, amplitudes);
				}
				else
				{
					// With amplitudes all 1 and every remapped value 0.5, this gives 0,
					// because the -1 is subtracted per wave as in the secondary
					// branch.
					height = Vector4.Dot(xx * 2f - Vector4.one, amplitudes);
				}

			}
			// A waveScale of 0 returns the still water level.
			y += height * waveHeightInterpolation * waveScale;
		}

		return y;
	}
}
