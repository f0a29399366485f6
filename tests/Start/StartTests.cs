using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void TitleLoadsMetaGameAndTheMainMenuSetsUpItsEntries()
		{
			string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-start-test");
			if (Directory.Exists(data)) Directory.Delete(data, true);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", data);
			Engine.Reset();

			// As the host starts the game: its scene builders, then the title scene, then frames.
			Kit.Install();
			Scenes.Register();
			Engine.LoadScene(MetaGame.titleScene);
			string[] labels = new string[0];
			for (int frame = 0; frame < 600 && labels.Length == 0; frame++)
			{
				Engine.Step(1f / 60f);
				var menu = Object.FindObjectOfType<MainMenuUI>();
				if (menu != null)
					labels = menu.GetComponentsInChildren<MenuButtonUI>().Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>()).Where(t => t != null && t.text != "").Select(t => t.text).ToArray();
			}

			Assert.True(MetaGameSingleton<PlayerProfile>.instance.initialized);
			Assert.Contains("GERMANCAMPAIGN", labels);
			Assert.Contains("SOVIETCAMPAIGN", labels);
			Assert.Contains("ALLIEDCAMPAIGN", labels);
			// The profile was created and saved under the data folder.
			Assert.NotEmpty(Directory.GetFiles(data, "*", SearchOption.AllDirectories));
			Engine.Reset();
		}
	}
}
