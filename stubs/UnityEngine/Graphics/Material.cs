// Stand-in for the Unity engine: Material; keeps its shader, property values and keywords, renders nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Material : Object
	{
		internal readonly ShaderProperties props = new ShaderProperties();
		readonly HashSet<string> keywords = new HashSet<string>();
		public Shader shader { get; set; }
		public int renderQueue { get; set; } = -1;
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
		public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; renderQueue = source.renderQueue; }

		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
		/// <summary>
		/// Always 1; Unity gives the number of passes in the shader.
		/// </summary>
		public int passCount => 1;

		static int Id(string name) => Shader.PropertyToID(name);
		/// <summary>
		/// True only for a property set on this material or copied from another, whereas Unity asks
		/// whether the shader declares it.
		/// </summary>
		public bool HasProperty(string name) => props.Has(Id(name));
		public bool HasProperty(int id) => props.Has(id);
		public void SetFloat(string name, float value) => props.Set(Id(name), value);
		public void SetFloat(int id, float value) => props.Set(id, value);
		public float GetFloat(string name) => props.Get(Id(name), 0f);
		public float GetFloat(int id) => props.Get(id, 0f);
		public void SetInt(string name, int value) => props.Set(Id(name), (float)value);
		public void SetInt(int id, int value) => props.Set(id, (float)value);
		public int GetInt(string name) => (int)props.Get(Id(name), 0f);
		public int GetInt(int id) => (int)props.Get(id, 0f);
		public void SetColor(string name, Color value) => props.Set(Id(name), value);
		public void SetColor(int id, Color value) => props.Set(id, value);
		public Color GetColor(string name) => props.Get(Id(name), Color.white);
		public Color GetColor(int id) => props.Get(id, Color.white);
		public void SetVector(string name, Vector4 value) => props.Set(Id(name), value);
		public void SetVector(int id, Vector4 value) => props.Set(id, value);
		public void SetMatrix(string name, Matrix4x4 value) => props.Set(Id(name), value);
		public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
		public void SetTexture(string name, Texture value) => props.Set(Id(name), value);
		public void SetTexture(int id, Texture value) => props.Set(id, value);
		public Texture GetTexture(string name) => props.Get<Texture>(Id(name));
		public Texture GetTexture(int id) => props.Get<Texture>(id);
		public void SetTextureOffset(string name, Vector2 value) => props.Set(Id(name + "_ST.offset"), value);
		public void SetTextureScale(string name, Vector2 value) => props.Set(Id(name + "_ST.scale"), value);
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		public void DisableKeyword(string keyword) => keywords.Remove(keyword);
		public void CopyPropertiesFromMaterial(Material mat) { props.CopyFrom(mat.props); keywords.Clear(); foreach (var k in mat.keywords) keywords.Add(k); }
	}
}
