// Stand-in for the Unity engine: CommandBuffer; counts the commands recorded into it, runs none (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	/// <summary>
	/// Each recorded command only adds a flat 16 to sizeInBytes and nothing is kept or run, unlike
	/// Unity, where the buffer stores its commands for a camera or Graphics.ExecuteCommandBuffer to
	/// execute.
	/// </summary>
	public class CommandBuffer : System.IDisposable
	{
		public string name { get; set; } = "";
		public int sizeInBytes { get; private set; }
		void Record() { sizeInBytes += 16; }
		public void Clear() { sizeInBytes = 0; }
		public void Release() { Clear(); }
		public void Dispose() { Clear(); }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Record();
		public void SetRenderTarget(RenderTargetIdentifier rt) => Record();
		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Record();
		public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => Record();
		public void Blit(Texture source, RenderTargetIdentifier dest) => Record();
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record();
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) => Record();
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => Record();
		public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => Record();
		public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) => Record();
		public void SetShadowSamplingMode(RenderTargetIdentifier shadowmap, ShadowSamplingMode mode) => Record();
		public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Record();
		public void SetGlobalFloat(string name, float value) => Record();
		public void SetGlobalVector(string name, Vector4 value) => Record();
	}
}
