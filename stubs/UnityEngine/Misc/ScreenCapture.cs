// Stand-in for the Unity engine: ScreenCapture; nothing is drawn, so the screenshot written is a black PNG of the screen's size.
namespace UnityEngine
{
	public static class ScreenCapture
	{
		public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
		public static void CaptureScreenshot(string filename, int superSize)
		{
			int s = System.Math.Max(1, superSize);
			var t = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGB24, false);
			t.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
			var path = System.IO.Path.IsPathRooted(filename) ? filename : System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), filename);
			System.IO.File.WriteAllBytes(path, t.EncodeToPNG());
		}
	}
}
