// Stand-in for the Unity engine: LightEvent, where a command buffer runs in a light's frame (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap = 1, BeforeScreenspaceMask = 2, AfterScreenspaceMask = 3 }
}
