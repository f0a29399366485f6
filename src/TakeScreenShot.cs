/*
 * Renders Camera.main into an offscreen render texture with 4× antialiasing and reads the pixels
 * back into a Texture2D. TakeShot and MergeShotToIncompatible both write a 228×128 PNG to the same
 * temporary-cache file and return its path, so each call replaces the previous image.
 * TakeShotToTexture instead returns the texture and restores the camera's target and the active
 * render texture.
 */
using System.IO;
using UnityEngine;

public class TakeScreenShot : MonoBehaviour
{
	private static string GetIconPath()
	{
		return Application.temporaryCachePath + "/ScreenShot.png";
	}

	public static string TakeShot()
	{
		if (!File.Exists(TakeScreenShot.GetIconPath()))
		{
			FileStream fileStream = File.Create(TakeScreenShot.GetIconPath());
			fileStream.Close();
		}
		Camera camera = Camera.main;
		int width = 228;
		int height = 128;
		RenderTexture renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
		renderTexture.antiAliasing = 4;
		camera.targetTexture = renderTexture;
		camera.Render();
		Texture2D texture2D = new Texture2D(width, height, TextureFormat.RGB24, false);
		RenderTexture.active = renderTexture;
		// ReadPixels copies from RenderTexture.active, so the camera's target must be made active
		// first.
		texture2D.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
		byte[] bytes = texture2D.EncodeToPNG();
		File.WriteAllBytes(TakeScreenShot.GetIconPath(), bytes);
		RenderTexture.active = null;
		// Clears the camera's target rather than restoring it, unlike TakeShotToTexture.
		camera.targetTexture = null;
		renderTexture.DiscardContents();
		return TakeScreenShot.GetIconPath();
	}

	public static Texture2D TakeShotToTexture(int width, int height, TextureFormat format)
	{
		Camera camera = Camera.main;
		RenderTexture targetTexture = camera.targetTexture;
		RenderTexture active = RenderTexture.active;
		RenderTexture renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
		renderTexture.antiAliasing = 4;
		camera.targetTexture = renderTexture;
		camera.Render();
		Texture2D texture2D = new Texture2D(width, height, format, false);
		RenderTexture.active = renderTexture;
		texture2D.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
		// Apply uploads the pixels to the GPU so the texture can be drawn; TakeShot skips this
		// because EncodeToPNG reads the CPU copy.
		texture2D.Apply(false, false);
		renderTexture.DiscardContents();
		camera.targetTexture = targetTexture;
		RenderTexture.active = active;
		return texture2D;
	}

	public static string MergeShotToIncompatible(Texture2D oldSaveIcon)
	{
		if (!File.Exists(TakeScreenShot.GetIconPath()))
		{
			FileStream fileStream = File.Create(TakeScreenShot.GetIconPath());
			fileStream.Close();
		}
		int width = 228;
		int height = 128;
		Texture2D overlay = Resources.Load<Texture2D>("UI/SaveGame/incompatible_save_icon");
		Texture2D merged = new Texture2D(width, height, TextureFormat.RGB24, false);
		for (int i = 0; i < width; i++)
		{
			for (int j = 0; j < height; j++)
			{
				// Lerps by the overlay's own alpha: alpha 1 gives the overlay pixel, 0 keeps the
				// old icon, and 0.5 averages the two.
				float overlayAlpha = overlay.GetPixel(i, j).a;
				Color color = Color.Lerp(oldSaveIcon.GetPixel(i, j), overlay.GetPixel(i, j), overlayAlpha);
				merged.SetPixel(i, j, color);
			}
		}
		byte[] bytes = merged.EncodeToPNG();
		File.WriteAllBytes(TakeScreenShot.GetIconPath(), bytes);
		return TakeScreenShot.GetIconPath();
	}
}
