/*
 * Shows an FPS and frame-time readout, averaged over updateInterval seconds of real time, in
 * developer mode only. Outside that mode it keeps the text empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class FPS : MonoBehaviour
{
	// How often the fps should be calculated. If interval = 1.0f should be
	// every second.
	public float updateInterval = 0.5f;

	// Local variables
	// private member variables
	private double lastInterval; // Last interval end time
	private int frames = 0; // Frames over current interval

	float fps;
	float ms;

	// Use for initialization
	void Start()
	{
		lastInterval = Time.realtimeSinceStartup;
		frames = 0;
	}


	public Text textComp;

	// Update is called once per frame
	void Update()
	{
		++frames;
		double timeNow = Time.realtimeSinceStartup;
		double delta = timeNow - lastInterval;
		// Frames are averaged over the interval. For example, 30 frames over 0.5 s give 60 FPS and
		// 16.67 ms.
		if (delta > updateInterval)
		{
			fps = (float) (frames / delta);
			ms = (float) (delta / frames) * 1000f;

			if (MetaGameSingleton<PlayerProfile>.instance.isDeveloperMode)
			{
				// "MT" marks multithreaded update, and "(*N)" shows a game speed above 1.
				if (MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.IsMultiThreadedUpdateEnabled())
				{
					if (MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.gameSpeed > 1)
						textComp.text = string.Format("{0:F2} FPS, {1:F2} ms MT (*" + MonoBehaviourSingleton<GameLogic>.instance.gameSpeed + ")", fps, ms);
					else
						textComp.text = string.Format("{0:F2} FPS, {1:F2} ms MT", fps, ms);
				}
				else if (MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.gameSpeed > 1)
					textComp.text = string.Format("{0:F2} FPS, {1:F2} ms (*" + MonoBehaviourSingleton<GameLogic>.instance.gameSpeed + ")", fps, ms);
				else
					textComp.text = string.Format("{0:F2} FPS, {1:F2} ms", fps, ms);

				if (MetaGameSingleton<MetaGame>.instance.isPaused)
				{
					textComp.text += " PAUSED";
				}

				// The color shows the frame rate: red below 10, yellow below 30, and green
				// otherwise.
				if (fps < 10f)
				{
					textComp.color = Color.red;
				}
				else if (fps < 30f)
				{
					textComp.color = Color.yellow;
				}
				else
				{
					textComp.color = Color.green;
				}
			}
			else
			{
				// The text is cleared only when it is non-empty, so an already empty label is not
				// assigned again.
				if (0 < textComp.text.Length) textComp.text = string.Empty;
			}

			// The counter and start time are reset whether or not the text was drawn, so each
			// interval stands alone.
			frames = 0;
			lastInterval = timeNow;
		}
	}
}
