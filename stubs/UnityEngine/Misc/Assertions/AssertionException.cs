// Stand-in for the Unity engine: AssertionException, thrown by a failed Assert.
namespace UnityEngine.Assertions
{
	public class AssertionException : System.Exception
	{
		public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
	}
}
