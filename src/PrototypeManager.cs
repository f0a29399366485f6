using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Prototype objects looked up by name at run time, each kind in its own container under
/// Resources/Prototypes (e.g. SoundLoopContainer.Find("expedition_hammerhead_sulfur_fire_sound")
/// gives the sound loop prototype with that name). Each object is loaded once and then cached.
/// </summary>
public static class PrototypeManager
{
	public class Container
	{
		readonly string folder;
		readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

		internal Container(string folder)
		{
			this.folder = folder;
		}

		internal GameObject Find(string name)
		{
			GameObject prototype;
			if (!loaded.TryGetValue(name, out prototype))
			{
				prototype = Resources.Load<GameObject>(folder + "/" + name);
				loaded[name] = prototype;
			}
			return prototype;
		}
	}

	internal static readonly Container SoundLoopContainer = new Container("Prototypes/SoundLoops");
}
