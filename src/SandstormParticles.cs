/*
 * Builds a point mesh with one vertex per particle at a random spot in a box, and draws it each
 * frame with a material whose shader gets the per-particle motion data from four UV channels.
 * OnEnable creates the property block and the mesh, and Update needs both. Changes to
 * maxParticleNumber or the random ranges only take effect on the next GenerateMesh call, which
 * runs on enable or from the context menu.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode()]
public class SandstormParticles : MonoBehaviour {
	public Material material;

	Mesh mesh;

	MaterialPropertyBlock materialProperties;

	Vector3[] vertices;

	int[] indices;

	Vector4[] speedsAndSizes;

	Vector3[] sineAmplitudes;

	Vector4[] sineAndRotationSpeeds;

	Vector3[] rotationAxii;

	public Vector3 boxSize = new Vector3(150, 20, 150);
	public int maxParticleNumber = 10000;
	public int currentParticleNumber = 10000;
	public float minSize = 1;
	public float maxSize = 1;
	public Vector3 minSpeeds = new Vector3(4, 0, 0);
	public Vector3 maxSpeeds = new Vector3(6, 0, 0);
	public Vector3 minSineAmplitudes = new Vector3(1, 1, 1);
	public Vector3 maxSineAmplitudes = new Vector3(2, 2, 2);
	public Vector3 minSineSpeeds = new Vector3(0.1f, 0.3f, 0.3f);
	public Vector3 maxSineSpeeds = new Vector3(0.3f, 0.5f, 0.5f);
	public float minRotationSpeed = -2;
	public float maxRotationSpeed = 2;

	void OnEnable () {
		materialProperties = new MaterialPropertyBlock();
		GenerateMesh();
	}

	void OnDisable () {
		DestroyImmediate(mesh);
	}

	[ContextMenu("Generate Mesh")]
	void GenerateMesh () {
		if (mesh) {
			mesh.Clear();
		} else {
			mesh = new Mesh();
		}
		mesh.name = "SandstormSparklesMesh";

		vertices    = new Vector3[maxParticleNumber];
		indices     = new int[maxParticleNumber];
		speedsAndSizes = new Vector4[maxParticleNumber];
		sineAmplitudes = new Vector3[maxParticleNumber];
		sineAndRotationSpeeds = new Vector4[maxParticleNumber];
		rotationAxii = new Vector3[maxParticleNumber];
		for (int i=0; i<maxParticleNumber; i++) {
			// Horizontally the box is centred on the origin, but vertically it starts at 0; the
			// default 150x20x150 box gives x in [-75, 75] and y in [0, 20].
			vertices[i].x = Random.Range(-boxSize.x*0.5f, boxSize.x*0.5f);
			vertices[i].y = Random.Range(0, boxSize.y);
			vertices[i].z = Random.Range(-boxSize.z*0.5f, boxSize.z*0.5f);
			speedsAndSizes[i].x = Random.Range(minSpeeds.x, maxSpeeds.x);
			speedsAndSizes[i].y = Random.Range(minSpeeds.y, maxSpeeds.y);
			speedsAndSizes[i].z = Random.Range(minSpeeds.z, maxSpeeds.z);
			speedsAndSizes[i].w = Random.Range(minSize, maxSize);
			sineAmplitudes[i].x = Random.Range(minSineAmplitudes.x, maxSineAmplitudes.x);
			sineAmplitudes[i].y = Random.Range(minSineAmplitudes.y, maxSineAmplitudes.y);
			sineAmplitudes[i].z = Random.Range(minSineAmplitudes.z, maxSineAmplitudes.z);
			sineAndRotationSpeeds[i].x = Random.Range(minSineSpeeds.x, maxSineSpeeds.x);
			sineAndRotationSpeeds[i].y = Random.Range(minSineSpeeds.y, maxSineSpeeds.y);
			sineAndRotationSpeeds[i].z = Random.Range(minSineSpeeds.z, maxSineSpeeds.z);
			sineAndRotationSpeeds[i].w = Random.Range(minRotationSpeed, maxRotationSpeed);
			rotationAxii[i] = Kite.ClientRandom.PosAround3D(Vector3.zero, 1f, 1f);

			// With point topology, each index drawing its own vertex yields one point per
			// particle.
			indices[i] = i;
		}
		mesh.vertices = vertices;
		mesh.SetUVs(0, new List<Vector4>(speedsAndSizes));
		mesh.SetUVs(1, new List<Vector3>(sineAmplitudes));
		mesh.SetUVs(2, new List<Vector4>(sineAndRotationSpeeds));
		mesh.SetUVs(3, new List<Vector3>(rotationAxii));
		mesh.SetIndices(indices, MeshTopology.Points, 0);
		mesh.UploadMeshData(false);
	}

	void Update () {
		// The corner follows the object's x and z, but its y is fixed at 0 rather than taken from
		// the position.
		var boxCorner = new Vector3(transform.position.x-boxSize.x*0.5f, 0, transform.position.z-boxSize.z*0.5f);
		materialProperties.SetVector("_BoxCorner", boxCorner);
		materialProperties.SetVector("_BoxSize", boxSize);
		// The mesh always holds maxParticleNumber points; only the shader receives this count.
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		// DrawMesh submits the mesh for the current frame only, so it must be called every Update.
		Graphics.DrawMesh(mesh, transform.localToWorldMatrix, material, 0, null, 0, materialProperties);
	}
}
