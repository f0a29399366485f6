// Stand-in for the Unity engine: BuiltinRenderTextureType (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15 }
}
