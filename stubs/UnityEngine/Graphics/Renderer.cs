// Stand-in for the Unity engine: Renderer; keeps materials, property block and sorting, draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Renderer : Component
	{
		bool enabledField = true;
		Material[] mats = new Material[0];
		MaterialPropertyBlock block;
		public bool enabled { get => enabledField; set => enabledField = value; }
		public bool isVisible => enabledField && gameObject.activeInHierarchy;
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;
		public string sortingLayerName { get; set; } = "Default";
		public int sortingOrder { get; set; }
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

		public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
		public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
		// Reading material gives this renderer its own copy, as Unity does.
		public Material material
		{
			get { var m = sharedMaterial; if (m != null && !owned) { m = new Material(m); sharedMaterial = m; owned = true; } return m; }
			set { sharedMaterial = value; owned = false; }
		}
		bool owned;
		// Reading materials gives this renderer its own copies, as Unity does.
		public Material[] materials
		{
			get { if (!owned) { for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]); owned = true; } return (Material[])mats.Clone(); }
			set { mats = (Material[])value.Clone(); owned = true; }
		}
		public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : Copy(properties); }
		static MaterialPropertyBlock Copy(MaterialPropertyBlock p) { var b = new MaterialPropertyBlock(); b.props.CopyFrom(p.props); return b; }
	}
}
