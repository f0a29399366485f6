using System;
using UnityEngine;

/// <summary>
/// The news shown in the news panel, oldest first. Titles and descriptions are localisation keys.
/// </summary>
[CreateAssetMenu(fileName = "News.asset", menuName = "Kite/News Asset", order = 0)]
public class NewsPrototype : ScriptableObject
{
	[Serializable]
	public class NewsItem
	{
		public string title;
		public string description;
		public Sprite image;
		public bool isLarge;
	}

	public NewsItem[] news = new NewsItem[0];
}
