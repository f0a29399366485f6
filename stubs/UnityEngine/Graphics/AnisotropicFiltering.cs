// Stand-in for the Unity engine: AnisotropicFiltering of QualitySettings.
namespace UnityEngine
{
	public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
}
