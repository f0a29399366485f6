// Stand-in for the Unity engine: MaskableGraphic, a Graphic that masks can clip.
namespace UnityEngine.UI
{
	public abstract class MaskableGraphic : Graphic
	{
	}
}
