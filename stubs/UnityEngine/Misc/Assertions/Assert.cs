// Stand-in for the Unity engine: Assert (UnityEngine.Assertions); a failed check throws AssertionException.
namespace UnityEngine.Assertions
{
	/// <summary>
	/// Checks run in every build, unlike Unity, where Assert calls compile away without
	/// UNITY_ASSERTIONS.
	/// </summary>
	public static class Assert
	{
		static void Fail(string what, string message) => throw new AssertionException(what, message);
		public static void IsNull<T>(T value, string message = null) where T : class { if (!IsNullish(value)) Fail("Value was not Null", message); }
		public static void IsNotNull<T>(T value, string message = null) where T : class { if (IsNullish(value)) Fail("Value was Null", message); }
		public static void AreEqual<T>(T expected, T actual, string message = null) { if (!Equals(expected, actual)) Fail("Values are not equal. Expected: " + expected + " == " + actual, message); }
		public static void AreNotEqual<T>(T expected, T actual, string message = null) { if (Equals(expected, actual)) Fail("Values are equal. Expected: " + expected + " != " + actual, message); }
		static bool IsNullish(object o) => o == null || (o is Object u && u == null);
	}
}
