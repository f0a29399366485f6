/*
 * Fills the attached MeshFilter with a point mesh of randomly placed snow particles whose motion
 * data sit in UV channels. It feeds the attached MeshRenderer a property block each time
 * ClientUpdate is called. The renderer's shared material must define _TilesX and _TilesY before
 * GenerateMesh runs. ClientUpdate places the particle box in front of the camera's yaw and
 * accumulates wind drift between calls. The Generate methods after GenerateMesh each re-roll one
 * set of values on the existing mesh.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode()]
public class Snowfall : MonoBehaviour {
	MeshFilter meshFilter;

	MeshRenderer meshRenderer;
	
	Mesh mesh;
	 
	Material material;
	
	MaterialPropertyBlock materialProperties;

	/// <summary>
	/// The first ClientUpdate gets a dt equal to the whole time since level load, because this
	/// starts at 0.
	/// </summary>
	float lastTime;

	/// <summary>
	/// The box is fixed at 100 units per side and is not exposed for editing.
	/// </summary>
	Vector3 boxSize = new Vector3(100, 100, 100);

	Vector3 windOffset = Vector3.zero;

	public int maxParticleNumber = 10000;
	public int currentParticleNumber = 10000;
	public Vector3 minFallSpeed = new Vector3(0, -4, 0);
	public Vector3 maxFallSpeed = new Vector3(0, -6, 0);
	public Vector3 windSpeed = Vector3.zero;
	public Vector3 minSineAmplitudes = new Vector3(1, 1, 1);
	public Vector3 maxSineAmplitudes = new Vector3(2, 2, 2);
	public Vector3 minSineSpeeds = new Vector3(0.3f, 0.1f, 0.3f);
	public Vector3 maxSineSpeeds = new Vector3(0.5f, 0.3f, 0.5f);
	public float minRotationSpeed = -2;
	public float maxRotationSpeed = 2;

	/// <summary>
	/// GenerateMesh runs before the property block exists, and ClientUpdate needs both.
	/// </summary>
	void OnEnable () {
		GenerateMesh();

		materialProperties = new MaterialPropertyBlock();
	}

	void OnDisable () {
	}

	internal void ClientUpdate () {
		var cameraYawRad = CameraControl.instance.yaw*Mathf.Deg2Rad;
		var time = Time.timeSinceLevelLoad;
		var dt = time-lastTime;
		lastTime = time;
		var sinYaw = Mathf.Sin(cameraYawRad);
		var cosYaw = Mathf.Cos(cameraYawRad);
		// The box centre sits half a box ahead of the camera along its yaw: at yaw 0 with the
		// camera at x = z = 0, the corner is (-50, 0, 0), so the box spans z from 0 to 100.
		var boxCorner = new Vector3(CameraControl.main.transform.position.x+boxSize.x*0.5f*sinYaw-boxSize.x*0.5f, 0,
			CameraControl.main.transform.position.z+boxSize.z*0.5f*cosYaw-boxSize.z*0.5f);

		materialProperties.SetVector("_BoxCorner", boxCorner);
		// Integrating windSpeed over dt keeps the offset continuous when windSpeed changes, which
		// windSpeed multiplied by total time would not.
		windOffset = windOffset + windSpeed*dt;
		materialProperties.SetVector("_WindOffset", windOffset);
		materialProperties.SetFloat("_TotalTime", time);
		materialProperties.SetVector("_BoxSize", boxSize);
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		// The block applies to this renderer only and leaves the shared material unchanged.
		meshRenderer.SetPropertyBlock(materialProperties);
	}

	void GenerateMesh () {
		meshFilter = GetComponent<MeshFilter>();
		meshRenderer = GetComponent<MeshRenderer>();
		mesh = new Mesh();
		mesh.name = "Snowfall mesh";
		// Assigning sharedMesh makes the renderer draw this new mesh in place of whatever the
		// filter held.
		meshFilter.sharedMesh = mesh;
		material = meshRenderer.sharedMaterial;

		Vector3[] vertices          = new Vector3[maxParticleNumber];
		Vector2[] colorsTexSpeedOff = new Vector2[maxParticleNumber];
		Vector3[] fallSpeedsOffset  = new Vector3[maxParticleNumber];
		Vector3[] sineAmplitudes    = new Vector3[maxParticleNumber];
		Vector4[] sineRotationSpeed = new Vector4[maxParticleNumber];
		int[] indices               = new int[maxParticleNumber];
		var tilesX = material.GetFloat("_TilesX");
		var tilesY = material.GetFloat("_TilesY");
		for (int i=0; i<maxParticleNumber; i++) {
			// Unlike the vertical range in the sandstorm, positions here are centred on the origin
			// on all three axes.
			vertices[i].x = Random.Range(-boxSize.x/2, boxSize.x/2);
			vertices[i].y = Random.Range(-boxSize.y/2, boxSize.y/2);
			vertices[i].z = Random.Range(-boxSize.z/2, boxSize.z/2);
			// The integer Random.Range excludes its upper bound, so each value is the start of a
			// tile: with 4 tiles, x is 0, 0.25, 0.5 or 0.75.
			colorsTexSpeedOff[i].x = Random.Range(0, (int)tilesX)/tilesX; // Texture X
			colorsTexSpeedOff[i].y = Random.Range(0, (int)tilesY)/tilesY; // Texture Y
			fallSpeedsOffset[i].x = Random.Range(minFallSpeed.x, maxFallSpeed.x); // Fall Speed
			fallSpeedsOffset[i].y = Random.Range(minFallSpeed.y, maxFallSpeed.y);
			fallSpeedsOffset[i].z = Random.Range(minFallSpeed.z, maxFallSpeed.z);
			sineAmplitudes[i].x = Random.Range(minSineAmplitudes.x, maxSineAmplitudes.x); // Swing distance
			sineAmplitudes[i].y = Random.Range(minSineAmplitudes.y, maxSineAmplitudes.y);
			sineAmplitudes[i].z = Random.Range(minSineAmplitudes.z, maxSineAmplitudes.z);
			sineRotationSpeed[i].x = Random.Range(minSineSpeeds.x, maxSineSpeeds.x); // Swing speed
			sineRotationSpeed[i].y = Random.Range(minSineSpeeds.y, maxSineSpeeds.y);
			sineRotationSpeed[i].z = Random.Range(minSineSpeeds.z, maxSineSpeeds.z);
			sineRotationSpeed[i].w = Random.Range(minRotationSpeed, maxRotationSpeed); // Rotation speed
			indices[i] = i;
		}
		mesh.vertices = vertices;
		// Channel 0 holds the texture tile, 1 the fall speed, 2 the sine amplitudes, and 3 the
		// sine speeds in xyz with the rotation speed in w.
		mesh.SetUVs(0, new List<Vector2>(colorsTexSpeedOff));
		mesh.SetUVs(1, new List<Vector3>(fallSpeedsOffset));
		mesh.SetUVs(2, new List<Vector3>(sineAmplitudes));
		mesh.SetUVs(3, new List<Vector4>(sineRotationSpeed));
		mesh.SetIndices(indices, MeshTopology.Points, 0);
	}

	/// <summary>
	/// Re-rolls only the fall speeds in channel 1 and returns false if no mesh has been built yet.
	/// </summary>
	bool GenerateFallSpeeds () {
		if (mesh) {
			Vector3[] fallSpeeds = new Vector3[maxParticleNumber];
			for (int i=0; i<maxParticleNumber; i++) {
				fallSpeeds[i].x = Random.Range(minFallSpeed.x, maxFallSpeed.x);
				fallSpeeds[i].y = Random.Range(minFallSpeed.y, maxFallSpeed.y);
				fallSpeeds[i].z = Random.Range(minFallSpeed.z, maxFallSpeed.z);
			}
			mesh.SetUVs(1, new List<Vector3>(fallSpeeds));
			return true;
		}
		return false;
	}

	bool GenerateSineAmplitudes () {
		if (mesh) {
			Vector3[] sineAmplitudes = new Vector3[maxParticleNumber];
			for (int i=0; i<maxParticleNumber; i++) {
				sineAmplitudes[i].x = Random.Range(minSineAmplitudes.x, maxSineAmplitudes.x);
				sineAmplitudes[i].y = Random.Range(minSineAmplitudes.y, maxSineAmplitudes.y);
				sineAmplitudes[i].z = Random.Range(minSineAmplitudes.z, maxSineAmplitudes.z);
			}
			mesh.SetUVs(2, new List<Vector3>(sineAmplitudes));
			return true;
		}
		return false;
	}

	bool GenerateSineSpeeds () {
		if (mesh) {
			var list = new List<Vector4>();
			// Channel 3 is read back so the rotation speed in w survives while xyz are re-rolled.
			// The loop needs the mesh to hold at least maxParticleNumber entries.
			mesh.GetUVs(3, list);
			Vector4[] sineRotationSpeeds = list.ToArray();
			for (int i=0; i<maxParticleNumber; i++) {
				sineRotationSpeeds[i].x = Random.Range(minSineSpeeds.x, maxSineSpeeds.x);
				sineRotationSpeeds[i].y = Random.Range(minSineSpeeds.y, maxSineSpeeds.y);
				sineRotationSpeeds[i].z = Random.Range(minSineSpeeds.z, maxSineSpeeds.z);
			}
			mesh.SetUVs(3, new List<Vector4>(sineRotationSpeeds));
			return true;
		}
		return false;
	}

	bool GenerateRotationSpeeds () {
		if (mesh) {
			var list = new List<Vector4>();
			// This is the mirror of GenerateSineSpeeds: xyz are kept and only w is re-rolled.
			mesh.GetUVs(3, list);
			Vector4[] sineRotationSpeeds = list.ToArray();
			for (int i=0; i<maxParticleNumber; i++) {
				sineRotationSpeeds[i].w = Random.Range(minRotationSpeed, maxRotationSpeed);
			}
			mesh.SetUVs(3, new List<Vector4>(sineRotationSpeeds));
			return true;
		}
		return false;
	}
}
