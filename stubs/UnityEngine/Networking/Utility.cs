// Stand-in for the Unity engine: Networking Utility; the source id is a random number made once per process.
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking
{
	public class Utility
	{
		static SourceID source = SourceID.Invalid;
		public static SourceID GetSourceID()
		{
			if (source == SourceID.Invalid) { var b = new byte[8]; new System.Random().NextBytes(b); source = (SourceID)(System.BitConverter.ToUInt64(b, 0) >> 1); }
			return source;
		}
	}
}
