// Stand-in for the Unity engine: Screen, a virtual display (1920x1080 by default) whose mode SetResolution changes.
namespace UnityEngine
{
	public static class Screen
	{
		static readonly int[,] modes = { { 1024, 768 }, { 1280, 720 }, { 1280, 1024 }, { 1366, 768 }, { 1600, 900 }, { 1920, 1080 }, { 2560, 1440 } };
		static int w = 1920, h = 1080, hz = 60;
		public static int width => w;
		public static int height => h;
		public static bool fullScreen { get; set; } = true;
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
		public static Resolution currentResolution => new Resolution { width = w, height = h, refreshRate = hz };
		public static Resolution[] resolutions
		{
			get
			{
				var r = new Resolution[modes.GetLength(0)];
				for (int i = 0; i < r.Length; i++) r[i] = new Resolution { width = modes[i, 0], height = modes[i, 1], refreshRate = 60 };
				return r;
			}
		}
		public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen, 0);
		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			if (width <= 0 || height <= 0) return;
			// This applies at once, whereas Unity switches at the end of the current frame, so
			// width and height change here before the next frame.
			w = width; h = height; fullScreen = fullscreen;
			if (preferredRefreshRate > 0) hz = preferredRefreshRate;
		}
		public static void SetResolution(int width, int height, FullScreenMode mode, int preferredRefreshRate = 0)
		{
			fullScreenMode = mode;
			SetResolution(width, height, mode != FullScreenMode.Windowed, preferredRefreshRate);
		}
	}
}
