/*
 * Builds the mission extras screen and the news list by hand, without loading a scene, and checks
 * what they list and how they react. Child and ListItem assemble the small hierarchies the screens
 * expect. The extras test adds the singletons the screen reads (Controller, EventSystem, CommonUI,
 * MetaGame, PlayerProfile and Localization) and seeds the profile with finished missions. It then
 * selects a mission through its toggle and follows the screen back to the list. The news test
 * fills a NewsPrototype and checks the order of the rows, which prefab each row uses, and how text
 * updates reach rows that already exist.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    public class MenuExtrasTests
    {
        /// <summary>
        /// Creates a named object under the parent; the other helpers build every nested widget
        /// with it.
        /// </summary>
        static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go;
        }

        /// <summary>
        /// Builds the row template MissionExtrasUI clones: a Toggle, a LoadListItem, a Label text
        /// and a warningstar child. It stays inactive and unparented, so the template itself never
        /// appears among the grid's children.
        /// </summary>
        static GameObject ListItem()
        {
            var item = new GameObject("ListItem");
            item.AddComponent<Toggle>();
            item.AddComponent<LoadListItem>();
            Child("Label", item.transform).AddComponent<Text>();
            Child("warningstar", item.transform);
            item.SetActive(false);
            return item;
        }

        [Fact]
        public void ExtrasListOnlyFinishedMissionsWithExtrasAndOpeningOneMarksItVisited()
        {
            Engine.Reset();
            // A fresh data folder keeps profile writes made by the screen away from other tests'
            // files.
            ToolsAutoTestTests.NewDataDir();
            new GameObject("Controller").AddComponent<Controller>();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var common = new GameObject("CommonUI");
            common.AddComponent<AudioSource>();
            common.AddComponent<CommonUI>().audioSource = common.GetComponent<AudioSource>();
            new GameObject("MetaGame").AddComponent<MetaGame>().gameState = MetaGame.GameState.MainMenu;
            PlayerProfile profile = new GameObject("PlayerProfile").AddComponent<PlayerProfile>();
            // Localization holds only the keys this screen should look up. Missing keys show
            // through in the expected texts.
            new GameObject("Localization").AddComponent<Localization>().currentLanguageDirectory = new Dictionary<string, string>
            {
                { "AL02_Title", "Bridge" }, { "AL02_Extra01_Name", "Interview" }, { "AL02_Extra03_Name", "Map" },
                { "GE01_Extra01_Name", "Tank" }, { "AL03_Title", "Town" },
            };
            // AL02 is finished and has extras. AL03 is finished but has no extra keys, and GE01
            // has an extra but is not finished. So BRIDGE alone is expected in the list.
            profile.missionProgress[(int)Missions.AL02].isCompletedWithGeneral[1] = true;
            profile.missionProgress[(int)Missions.AL03].isCompletedWithGeneral[0] = true; // no extras

            var go = new GameObject("MissionExtras");
            // The object stays inactive while its fields are wired. Unity runs Awake only on
            // activation, so the component first runs with everything set.
            go.SetActive(false);
            MissionExtrasUI ui = go.AddComponent<MissionExtrasUI>();
            ui.source = go.AddComponent<AudioSource>();
            ui.panel = Child("Panel", go.transform);
            GameObject movie = Child("Movie", ui.panel.transform);
            movie.AddComponent<RawImage>();
            movie.AddComponent<VideoPlayer>();
            ui.listItemPrefab = ListItem();
            ui.missionListBox = Child("Missions", go.transform);
            ui.missionListBoxGrid = Child("Grid", ui.missionListBox.transform);
            ui.extraListBoxGrid = Child("ExtraGrid", go.transform);
            ui.missionScrollbar = Child("S1", go.transform).AddComponent<Scrollbar>();
            ui.extraScrollbar = Child("S2", go.transform).AddComponent<Scrollbar>();
            ui.textScrollbar = Child("S3", go.transform).AddComponent<Scrollbar>();
            ui.extraScrollbarTitle = Child("T1", go.transform).AddComponent<Text>();
            ui.text = Child("T2", go.transform).AddComponent<Text>();
            go.SetActive(true);

            Assert.True(ui.HasAnyExtraContent());
            ui.InitMissionListBox();
            Toggle mission = ui.missionListBoxGrid.GetComponentsInChildren<Toggle>(true).Single();
            // The title is upper-cased: "Bridge" becomes "BRIDGE".
            Assert.Equal("BRIDGE", mission.GetComponentInChildren<Text>().text);
            // The star marks a finished mission whose extras have not been seen yet.
            Assert.True(mission.transform.Find("warningstar").gameObject.activeSelf);

            // Setting isOn raises the toggle's onValueChanged, which opens the mission's extras as
            // a click would.
            mission.isOn = true; // the player picks the mission
            Assert.True(profile.missionProgress[(int)Missions.AL02].extraContentWasVisited);
            Assert.False(mission.transform.Find("warningstar").gameObject.activeSelf);
            // Once AL02 is visited, no finished mission has unseen extras left.
            Assert.False(ui.HasAnyExtraContent());
            Assert.Equal("BRIDGE", ui.extraScrollbarTitle.text);
            Assert.False(ui.missionListBox.activeSelf);
            string[] extras = ui.extraListBoxGrid.GetComponentsInChildren<LoadListItem>(true).Select(i => i.GetComponentInChildren<Text>().text).ToArray();
            // Each extra shows its upper-cased name followed by the number from its key: Extra01
            // "Interview" becomes INTERVIEW1 and Extra03 "Map" becomes MAP3.
            Assert.Equal(new[] { "INTERVIEW1", "MAP3" }, extras);

            // Back shows the mission list again and destroys the extra rows it had cloned.
            ui.Back();
            Assert.True(ui.missionListBox.activeSelf);
            Engine.Step(0.05f); // Destroy takes effect at the end of the frame
            Assert.Equal(0, ui.extraListBoxGrid.transform.childCount);
        }
    

        [Fact]
        public void NewsListShowsTheNewestItemFirstWithLocalizedTexts()
        {
            Engine.Reset();
            // Only N2 has a translation, so N1's title shows its key unchanged.
            new GameObject("Localization").AddComponent<Localization>().currentLanguageDirectory = new Dictionary<string, string> { { "N2", "Second" } };
            var item = new GameObject("NewsItem");
            foreach (string part in new[] { "Image", "Title", "Description" })
            {
                GameObject c = Child(part, item.transform);
                if (part == "Image") c.AddComponent<Image>(); else c.AddComponent<Text>();
            }
            // The large template is a renamed copy, so a row built from it shows up as
            // "Large(Clone)".
            var large = Object.Instantiate(item);
            large.name = "Large";
            var go = new GameObject("News");
            NewsMenuUI news = go.AddComponent<NewsMenuUI>();
            news.listItemPrefab = item;
            news.listItemPrefabLarge = large;
            news.listBoxGrid = Child("Grid", go.transform);
            news.scrollbar = Child("Scroll", go.transform).AddComponent<Scrollbar>();
            news.prototype = ScriptableObject.CreateInstance<NewsPrototype>();
            // N2 is the later entry and is marked large. Newest first puts it at grid index 0,
            // built from the large template.
            news.prototype.news = new[]
            {
                new NewsPrototype.NewsItem { title = "N1", description = "D1" },
                new NewsPrototype.NewsItem { title = "N2", description = "D2", isLarge = true },
            };

            news.InitListBox();
            Transform grid = news.listBoxGrid.transform;
            Assert.Equal(2, grid.childCount);
            Assert.Equal(("Large(Clone)", "Second"), (grid.GetChild(0).name, grid.GetChild(0).Find("Title").GetComponent<Text>().text));
            Assert.Equal("N1", grid.GetChild(1).Find("Title").GetComponent<Text>().text);
            // UpdateText rewrites the text of rows that already exist from the prototype, without
            // rebuilding the grid.
            news.prototype.news[0].description = "New text";
            news.UpdateText();
            Assert.Equal("New text", grid.GetChild(1).Find("Description").GetComponent<Text>().text);
        }
    }
}
