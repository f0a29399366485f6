// Stand-in for the Unity engine: Behaviour, a component that can be enabled or disabled.
namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool enabledField = true;
		public bool enabled
		{
			get => enabledField;
			set
			{
				if (enabledField == value) return;
				enabledField = value;
				if (this is MonoBehaviour mb) StandIn.Player.EnabledChanged(mb);
			}
		}
		public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
	}
}
