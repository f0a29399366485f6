// Stand-in for the Unity engine: RenderTargetIdentifier, names a render target (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public struct RenderTargetIdentifier
	{
		/// <summary>
		/// This stub exposes type, name id and texture publicly and lacks Unity's mip level, cube
		/// face and depth slice.
		/// </summary>
		public readonly BuiltinRenderTextureType type;
		public readonly int nameID;
		public readonly Texture texture;
		public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
		public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.None; this.nameID = nameID; texture = null; }
		public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
		public RenderTargetIdentifier(Texture tex) { type = BuiltinRenderTextureType.None; nameID = -1; texture = tex; }
		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
		public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
		public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
		public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
	}
}
