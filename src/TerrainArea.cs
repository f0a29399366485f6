/*
 * Builds a grid mesh over the integer points from xmin to xmax and zmin to zmax. Each vertex is
 * lifted to the higher of the terrain and water heights, plus a small bias. UpdateMesh creates the
 * mesh and renderer on first use; after that it clears and refills the same mesh, then assigns the
 * material field.
 */
using UnityEngine;

/// <summary>
/// Level area.
/// </summary>
public class TerrainArea : MonoBehaviour {
	internal int xmin, xmax, zmin, zmax;
	internal Material material;
	const float bias = 0.05f;		// Make sure the level border mesh doesn't overlap with the terrain
	MeshFilter meshFilter;
	internal MeshRenderer meshRenderer;
	Mesh mesh;

	void CreateMesh() {
		mesh = new Mesh();
		mesh.name = "LevelBorderMesh";
		meshFilter = gameObject.AddComponent<MeshFilter>();
		// The hide flags keep these generated components out of the inspector and out of saved
		// scenes.
		meshFilter.hideFlags = HideFlags.HideInInspector | HideFlags.NotEditable | HideFlags.DontSave;
		meshFilter.mesh = mesh;
		meshRenderer = gameObject.AddComponent<MeshRenderer>();
		meshRenderer.hideFlags = HideFlags.HideInInspector | HideFlags.NotEditable | HideFlags.DontSave;
		meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	internal void UpdateMesh() {
		if(mesh) {
			mesh.Clear();
		} else {
			CreateMesh();
		}
		var gameObjectPosition = transform.position;
		var rotationInverse = Quaternion.Inverse(transform.rotation);
		// Example: x 0 to 2 and z 0 to 1 give width 2 and depth 1, so 3 × 2 = 6 vertices and 2
		// cells × 6 = 12 indices.
		int width = xmax - xmin;
		int depth = zmax - zmin;
		int vertexStride = width + 1;
		int vertexCount = (width + 1) * (depth + 1);
		int indexCount = width * depth * 6;
		var vertices = new Vector3[vertexCount];
		var indices = new int[indexCount];

		int vertIndex = 0;
		for(int z = zmin; z <= zmax; ++z) 
		for(int x = xmin; x <= xmax; ++x, ++vertIndex) {
			var pos = new Vector3(x, 0, z);
			pos.y = Mathf.Max(
				MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos),
				MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos)) + bias;
			// Heights are sampled in world space, then converted into this object's local space so
			// the mesh lines up under its transform.
			vertices[vertIndex] = (rotationInverse * (pos - gameObjectPosition));
		}

		vertIndex = 0;
		int indicesIndex = 0;
		// Each cell gets two triangles. The extra increment after each row skips that row's last
		// vertex, which starts no cell.
		for(int z = 0; z < depth; ++z) {
			for(int x = 0; x < width; ++x) {
				indices[indicesIndex++] = vertIndex + 1;
				indices[indicesIndex++] = vertIndex;
				indices[indicesIndex++] = vertIndex + vertexStride + 1;
				indices[indicesIndex++] = vertIndex + vertexStride + 1;
				indices[indicesIndex++] = vertIndex;
				indices[indicesIndex++] = vertIndex + vertexStride;
				vertIndex++;
			}
			vertIndex++;
		}

		mesh.vertices = vertices;
		mesh.triangles = indices;
		mesh.RecalculateNormals();
		mesh.UploadMeshData(false);
		meshRenderer.sharedMaterial = material;
	}

}
