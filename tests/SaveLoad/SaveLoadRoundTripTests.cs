/*
 * Runs whole save and load cycles against live singletons. The constructor resets the Engine
 * player and registers a loading scene that creates PlayerProfile, MetaGame, GameLogic and
 * Mission, then loads it. The first test fills a GameState through reflection, saves it as the
 * quick save, changes the game, then reads the version and scene name back and loads. Another test
 * checks that collecting a save over several calls gives the same bytes as a one-shot save. The
 * last feeds a profile with an unknown general and hand-written legacy bytes through Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Kite;
using Kite.Physics2D;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    public class SaveLoadRoundTripTests : IDisposable
    {
        /// <summary>
        /// Private and static members are included so Set, Get and the reflective calls reach the
        /// non-public fields of GameState and the physics world.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "saveload-" + Guid.NewGuid().ToString("N"));

        public SaveLoadRoundTripTests()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
            // Resetting before registering keeps objects from an earlier test out of the
            // singletons.
            Engine.Reset();
            // The save is made while the loading scene is active, so the mission name is stored as the scene name.
            Engine.RegisterScene(MetaGame.loadingScene, () =>
            {
                new GameObject("PlayerProfile").AddComponent<PlayerProfile>();
                new GameObject("MetaGame").AddComponent<MetaGame>();
                new GameObject("GameLogic").AddComponent<GameLogic>();
                new GameObject("Mission").AddComponent<Mission>();
            });
            Engine.LoadScene(MetaGame.loadingScene);
        }

        public void Dispose()
        {
            Engine.Reset();
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// GetField returns null for a field name it cannot find, so a renamed field fails here
        /// with a NullReferenceException.
        /// </summary>
        static void Set(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);
        static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

        [Fact]
        public void QuickSaveLoadsBackTheGameStateProfileAndLiveSingletons()
        {
            MetaGame meta = MetaGameSingleton<MetaGame>.instance;
            PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
            GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
            Mission mission = MonoBehaviourSingleton<Mission>.instance;
            // InitSerializer is static and private, so it is invoked through reflection with a
            // null target before anything is serialized.
            typeof(GameLogic).GetMethod("InitSerializer", Any).Invoke(null, null);

            meta.currentMission = Missions.GE02;
            profile.activeSkills[1] = 3;
            // The group is created, named and registered under "North" so that later the loaded
            // state can be shown to hold this same object.
            UnitGroup group = new GameObject("North").AddComponent<UnitGroup>();
            group.name = "North";
            logic.unitGroups["North"] = group;
            mission.year = 1944;
            // The array is kept so the test can later show the mission still holds this very array
            // after the load.
            var sounds = new[] { new GameObject("Sound").AddComponent<AudioSource>() };
            mission.missionSounds = sounds;

            var world = new World();
            // The body starts at (5, 6), turned 30 degrees; with an x velocity of 1 it moves 0.5
            // in each half-second step.
            Body body = world.AddBody(new BodyPrototype { shape = Shape.ShapeType.Sphere, size = new Vector3(2f, 1f, 2f), density = 1000f }, null, new Vec2(5f, 6f), Angle.FromDegrees(30f));
            body.velocity = new Vec2(1f, 0f);
            // This steps frame 7; after the load, stepping frame 7 again leaves the body where it
            // is.
            world.UpdateOneFrame(0.5f, 7);

            // The state GameLogic.CalculateGameStateToSave builds, and the header GetSavedGameInfo builds.
            object state = Activator.CreateInstance(typeof(GameLogic).GetNestedType("GameState", Any), true);
            Set(state, "unitGroups", logic.unitGroups);
            Set(state, "mission", mission);
            Set(state, "isEasyMode", true);
            Set(state, "frameCount", 1234);
            Set(state, "cameraPosition", new Vec2(10f, 20f));
            Set(state, "propIntegrities", new[] { 1f, 0.25f });
            Set(state, "physicsWorld", world);
            // The screenshot is width times height times three bytes, and the listing is checked
            // to keep that length.
            var header = new SaveGameSerializer.SavedGameInfo
            {
                mission = meta.currentMission.ToString(), difficulty = "Easy", date = DateTime.UtcNow,
                timePlayed = TimeSpan.FromSeconds(90), version = GameParams.finalVersionText,
                screenshot = new byte[SaveGameSerializer.SavedGameInfo.screenshotWidth * SaveGameSerializer.SavedGameInfo.screenshotHeight * 3]
            };

            SaveGameSerializer.LoadParam save = SaveGameSerializer.GetQuickSaveLoadParam();
            // SerializeGameStateWithHeader joins the header and the state into one byte array, and
            // Save writes it to the quick-save file checked below.
            save.Save(SaveGameSerializer.SerializeGameStateWithHeader(state, header));

            Assert.True(File.Exists(dir + "/SaveGames/QuickSave.savegame2"));
            Assert.True(save.IsQuickSave);
            Assert.False(SaveGameSerializer.GetNewLoadParam().IsQuickSave);
            SaveGameSerializer.SavedGameInfo listed = Assert.Single(SaveGameSerializer.GetSavedGameInfos());
            Assert.Equal("GE02", listed.mission);
            Assert.Equal(GameParams.finalVersionText, listed.version);
            // Both dates come from DateTime.UtcNow, so this checks a UTC date keeps its value
            // through the listing.
            Assert.Equal(header.date, listed.date);
            Assert.Equal(header.screenshot.Length, listed.screenshot.Length);
            Assert.True(listed.loadParam.IsQuickSave);

            // The player moves on before quick-loading.
            meta.currentMission = Missions.GE01;
            profile.activeSkills[1] = 0;
            mission.year = 1939;
            // The groups are emptied in place, not removed, so the table still maps "North" to the
            // same object when the load resolves names.
            foreach (UnitGroup g in logic.unitGroups.Values) g.Clear();

            // Quick load: MetaGame.LoadGame reads version and scene, GameLogic.LoadGame loads.
            SaveGameSerializer.LoadParam load = SaveGameSerializer.GetQuickSaveLoadParam();
            // The version must be set on the param before Load, which reads the payload by that
            // version.
            load.version = load.GetVersionAndSceneName(out string sceneName);
            Assert.Equal(SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0, load.version);
            Assert.Equal("GE02", sceneName);
            // Loading also restores the current mission and the profile's skills as side effects,
            // as the next asserts check.
            object loaded = load.Load();

            Assert.Equal(Missions.GE02, meta.currentMission);
            Assert.Equal(3, profile.activeSkills[1]);
            Assert.True(Get<bool>(loaded, "isEasyMode"));
            Assert.Equal(1234, Get<int>(loaded, "frameCount"));
            // Vec2's second component is z, so the stored (10, 20) gives z = 20.
            Assert.Equal(20f, Get<Vec2>(loaded, "cameraPosition").z);
            Assert.Equal(new[] { 1f, 0.25f }, Get<float[]>(loaded, "propIntegrities"));
            // Groups are stored by name and resolved against the live table; the mission is the live singleton,
            // given its stored fields while its transient sounds stay as they were.
            Assert.Same(group, Get<Dictionary<string, UnitGroup>>(loaded, "unitGroups")["North"]);
            Assert.Same(mission, Get<Mission>(loaded, "mission"));
            Assert.Equal(1944, mission.year);
            Assert.Same(sounds, mission.missionSounds);

            var loadedWorld = Get<World>(loaded, "physicsWorld");
            // The world keeps its bodies in a private list, reached through Get.
            Body loadedBody = Assert.Single(Get<List<Body>>(loadedWorld, "bodies"));
            Assert.Equal(body.position.x, loadedBody.position.x);
            Assert.Equal(1f, loadedBody.velocity.x);
            Assert.Equal(30f, loadedBody.rotation.degrees, 3);
            // The world remembers the last stepped frame across the load.
            loadedWorld.UpdateOneFrame(0.5f, 7);
            Assert.Equal(body.position.x, loadedBody.position.x);
            // Frame 8 is new, so the body moves by velocity 1 × 0.5 s = 0.5 along x.
            loadedWorld.UpdateOneFrame(0.5f, 8);
            Assert.Equal(body.position.x + 0.5f, loadedBody.position.x, 3);
        }

        /// <summary>
        /// A small header for tests that only need the mission name read back; three screenshot
        /// bytes are enough.
        /// </summary>
        static SaveGameSerializer.SavedGameInfo Header(Missions mission) => new SaveGameSerializer.SavedGameInfo
        {
            mission = mission.ToString(), difficulty = "Normal", date = DateTime.UtcNow, version = GameParams.finalVersionText, screenshot = new byte[3]
        };

        [Fact]
        public void SaveCollectedOverFramesEqualsADirectSaveAndKeepsSharedObjects()
        {
            // The scene name read back later is expected to be "AL02", so the current mission is
            // set to match.
            MetaGameSingleton<MetaGame>.instance.currentMission = Missions.AL02;
            // The game's own manual round-trip check builds this state.
            var shared = new SerializationTests.GameStateTestClass { testValue = 30 };
            var other = new SerializationTests.GameStateTestClass { testValue = 40 };
            // c and d are the same object and e another, so the load must keep shared references
            // as well as values.
            var gs = new SerializationTests.GameState { someVariable = 42, someProperty = 88, SomeString = "Hello world", c = shared, d = shared, e = other };
            gs.a.testValue = 10;
            gs.someArray = new sbyte[] { 1, 2, -3 };
            // A 3×2 struct array where only two cells are set; [1, 1] stays 0 and must load as 0.
            gs.someStructArray = new SerializationTests.GameStateTestStruct[3, 2];
            gs.someStructArray[2, 0].testValue = -1;
            gs.someStructArray[0, 1].testValue = 1;
            gs.someClassArray = new[] { shared, other, new SerializationTests.GameStateTestClass { testValue = 50 } };
            SaveGameSerializer.SavedGameInfo header = Header(Missions.AL02);
            byte[] direct = SaveGameSerializer.SerializeGameStateWithHeader(gs, header);

            // GameLogic.SaveGameAsyncRoutine: start, collect once a frame while serialising, take the bytes.
            SaveGameSerializer.SaveCollectByteStart(gs, header);
            // Serialising stays true until the collection is done; the loop stands in for
            // GameLogic calling CollectSaveData once a frame.
            Assert.True(SaveGameSerializer.IsSerialising());
            while (SaveGameSerializer.IsSerialising()) SaveGameSerializer.CollectSaveData();
            // The collected bytes must match the one-shot save byte for byte.
            Assert.Equal(direct, SaveGameSerializer.GetSaveBytes());
            // Cleanup drops the buffered bytes and ends the serialising state.
            SaveGameSerializer.Cleanup();
            Assert.Null(SaveGameSerializer.GetSaveBytes());
            Assert.False(SaveGameSerializer.IsSerialising());

            // LoadParamBytes wraps bytes already in memory instead of a file.
            var param = new SaveGameSerializer.LoadParamBytes { bytes = direct };
            param.version = param.GetVersionAndSceneName(out string scene);
            Assert.Equal("AL02", scene);
            var loaded = (SerializationTests.GameState)param.Load();
            Assert.Equal(42, loaded.someVariable);
            Assert.Equal(88, loaded.someProperty);
            Assert.Equal(10, loaded.a.testValue);
            Assert.Equal("Hello world", loaded.SomeString);
            loaded.c.testValue++;
            loaded.d.testValue += 2;
            // 30 + 1 + 2 = 33 on both, which shows c and d were loaded as one shared object.
            Assert.Equal(33, loaded.c.testValue);
            Assert.Equal(33, loaded.d.testValue);
            Assert.Same(loaded.c, loaded.someClassArray[0]);
            Assert.Same(loaded.e, loaded.someClassArray[1]);
            Assert.Equal(new sbyte[] { 1, 2, -3 }, loaded.someArray);
            Assert.Equal(-1, loaded.someStructArray[2, 0].testValue);
            Assert.Equal(1, loaded.someStructArray[0, 1].testValue);
            Assert.Equal(0, loaded.someStructArray[1, 1].testValue);
            // An in-memory save can only be read.
            Assert.Throws<NotSupportedException>(() => param.IsQuickSave);
            // Save and Delete on an in-memory param throw, like IsQuickSave above.
            Assert.Throws<NotSupportedException>(() => param.Save(direct));
            Assert.Throws<NotSupportedException>(() => param.Delete());
        }

        [Fact]
        public void ReplayProfilesAreCheckedFirstAndLegacyLayoutPicksItsSkillSlice()
        {
            MetaGame meta = MetaGameSingleton<MetaGame>.instance;
            PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
            // The array is the profile's own, so writing to it changes the live profile that the
            // next save serializes.
            var generals = Get<GeneralType[]>(profile, "selectedGenerals");

            // A save whose profile names an unknown general throws before the mission changes.
            meta.currentMission = Missions.GE02;
            generals[1] = (GeneralType)77;
            // The state is just the int 5; only the stored profile matters to this check.
            byte[] bad = SaveGameSerializer.SerializeGameStateWithHeader(5, Header(Missions.GE02));
            generals[1] = GeneralType.Infantry;
            // The mission is switched after saving, so an unchanged GE01 after the throw shows
            // Load checked the profile before setting the mission.
            meta.currentMission = Missions.GE01;
            Assert.Throws<InvalidDataException>(() => SaveGameSerializer.Load(bad, SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0));
            Assert.Equal(Missions.GE01, meta.currentMission);

            // Legacy: scene name first, then mission, generals per nation and two skill tables of 44 per general.
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // In the legacy layout the header is followed by the scene name, then an int written
            // as 0, then the mission.
            Header(Missions.AL03).Serialize(w);
            w.Write("AL03");
            w.Write(0);
            w.Write((int)Missions.AL03);
            for (int i = 0; i < 4; i++) w.Write(0);
            // One general per nation, Tank for nation 1 and Infantry for the rest.
            for (int n = 0; n < profile.maxNation; n++) w.Write((int)(n == 1 ? GeneralType.Tank : GeneralType.Infantry));
            // Each table holds 44 skills for every nation and general type.
            int tableLength = 44 * profile.maxNation * profile.maxGeneralType;
            // The first table is all -1; the second holds each index as its value, so a loaded
            // skill shows where in the table it was read from.
            for (int i = 0; i < tableLength; i++) w.Write(-1);
            for (int i = 0; i < tableLength; i++) w.Write(i);
            // The state object comes last and is written with the Kite ObjectWriter, so Load
            // returns the string "state".
            var writer = new KiteSerializer.ObjectWriter { writer = w };
            writer.WriteObject("state", true);

            var param = new SaveGameSerializer.LoadParamBytes { bytes = stream.ToArray() };
            param.version = param.GetVersionAndSceneName(out string scene);
            Assert.Equal(SaveGameSerializer.SaveGameVersion.Legacy, param.version);
            Assert.Equal("AL03", scene);
            Assert.Equal("state", param.Load());
            Assert.Equal(Missions.AL03, meta.currentMission);
            // The campaign is not stored in these bytes; it follows from mission AL03.
            Assert.Equal(Campaign.Allied, meta.currentCampagin);
            Assert.Equal(GeneralType.Tank, profile.GetSelectedGeneral());
            // The Allied campaign's Tank general starts at 44 * generals + 44 in the addon table.
            int offset = (int)Campaign.Allied * 44 * profile.maxGeneralType + (int)GeneralType.Tank * 44;
            Assert.Equal(offset, profile.activeSkills[0]);
            Assert.Equal(offset + 43, profile.activeSkills[43]);
        }
    }
}
