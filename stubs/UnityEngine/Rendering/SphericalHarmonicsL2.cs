// Stand-in for the Unity engine: SphericalHarmonicsL2, 9 coefficients for each of red, green and blue (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public struct SphericalHarmonicsL2
	{
		float[] c;
		public float this[int rgb, int coefficient]
		{
			get => c == null ? 0f : c[rgb * 9 + coefficient];
			set { if (c == null) c = new float[27]; c[rgb * 9 + coefficient] = value; }
		}
		public void Clear() { c = null; }
	}
}
