// Stand-in for the Unity engine: TextAsset, a text or binary file's contents.
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;
		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { data = bytes ?? new byte[0]; }
		public string text => Encoding.UTF8.GetString(data);
		public byte[] bytes => (byte[])data.Clone();
		public long dataSize => data.Length;
		public override string ToString() => text;
	}
}
