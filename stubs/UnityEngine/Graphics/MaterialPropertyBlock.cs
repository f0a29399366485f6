// Stand-in for the Unity engine: MaterialPropertyBlock; keeps per-renderer property values.
namespace UnityEngine
{
	public sealed class MaterialPropertyBlock
	{
		internal readonly ShaderProperties props = new ShaderProperties();
		public void Clear() => props.Clear();
		public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
		public void SetFloat(int id, float value) => props.Set(id, value);
		public void SetInt(string name, int value) => props.Set(Shader.PropertyToID(name), (float)value);
		public void SetInt(int id, int value) => props.Set(id, (float)value);
		public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
		public void SetColor(int id, Color value) => props.Set(id, value);
		public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
		public void SetVector(int id, Vector4 value) => props.Set(id, value);
		public void SetMatrix(string name, Matrix4x4 value) => props.Set(Shader.PropertyToID(name), value);
		public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
		public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
		public void SetTexture(int id, Texture value) => props.Set(id, value);
		public float GetFloat(string name) => props.Get(Shader.PropertyToID(name), 0f);
		public float GetFloat(int id) => props.Get(id, 0f);
		public int GetInt(string name) => (int)props.Get(Shader.PropertyToID(name), 0f);
		public Color GetColor(string name) => props.Get(Shader.PropertyToID(name), Color.clear);
		public Texture GetTexture(string name) => props.Get<Texture>(Shader.PropertyToID(name));
	}
}
