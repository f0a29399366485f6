/*
 * Tests the debug front end, the profiler's per-section bookkeeping and the screenshot helpers.
 * DebugMenu builds a DebugMainMenu with the inspector widgets it reads, a SkirmishGrid holding a
 * prototype button to clone, and MetaGame with AutoTestSystem to receive its choices. The profiler
 * test drives one Section through frame ends and stat updates with fixed tick counts. For
 * screenshots, PngPixel reads written PNG files back without an image library, so tests can check
 * size and individual pixels, including the alpha blend of the incompatible mark over an old shot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    public class ToolsDebugTests
    {
        static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        // The debug menu with the widgets its inspector fields name, beside MetaGame and AutoTestSystem.
        static (DebugMainMenu, MetaGame, AutoTestSystem, Transform) DebugMenu()
        {
            Engine.Reset();
            Add<EventSystem>("EventSystem");
            var metaGo = new GameObject("MetaGame");
            MetaGame meta = metaGo.AddComponent<MetaGame>();
            meta.gameState = MetaGame.GameState.MainMenuDebug;
            AutoTestSystem auto = metaGo.AddComponent<AutoTestSystem>();

            // The prototype button and its Text child sit in the grid, and the menu clones the
            // prototype for each skirmish map.
            var grid = new GameObject("SkirmishGrid").transform;
            Button proto = Add<Button>("SkirmishButton");
            proto.transform.SetParent(grid);
            Add<Text>("Text").transform.SetParent(proto.transform);

            DebugMainMenu menu = Add<DebugMainMenu>("DebugMainMenu");
            menu.skirmishButtonProto = proto;
            menu.testModeDropdown = Add<Dropdown>("TestMode");
            // Options are listed in enum declaration order, so a dropdown index equals the
            // AutoTestState value. The cast of ChainLoading to int relies on this.
            menu.testModeDropdown.options = Enum.GetNames(typeof(AutoTestState)).Select(n => new Dropdown.OptionData(n)).ToList();
            menu.timeOnLevelsInputField = Add<InputField>("TimeOnLevels");
            menu.timeBetweenLevelsInputField = Add<InputField>("TimeBetweenLevels");
            menu.maxLoadsInputField = Add<InputField>("MaxLoads");
            menu.maxTestsInputField = Add<InputField>("MaxTests");
            menu.stepToNextLevelToggle = Add<Toggle>("StepToNextLevel");
            menu.useSeedToggle = Add<Toggle>("UseSeed");
            menu.seedInputField = Add<InputField>("Seed");
            return (menu, meta, auto, grid);
        }

        [Fact]
        public void DebugMenuMakesOneButtonPerSkirmishMapThatLoadsItsMission()
        {
            var (menu, meta, _, grid) = DebugMenu();
            // One step runs the menu's Start, which builds the map buttons.
            Engine.Step(0.05f);

            Missions[] maps = GameParams.skirmishMissions;
            // Only active children count: the hidden prototype is left out, and the rest must
            // follow the order of the skirmish maps.
            List<Transform> buttons = Enumerable.Range(0, grid.childCount).Select(grid.GetChild).Where(t => t.gameObject.activeSelf).ToList();
            Assert.False(menu.skirmishButtonProto.gameObject.activeSelf);
            Assert.Equal(maps.Select(m => "SkirmishButton_" + m), buttons.Select(b => b.name));
            Assert.Equal(maps[2].ToString(), buttons[2].GetComponentInChildren<Text>().text);

            // The third map's button loads that mission and switches to gameplay.
            buttons[2].GetComponent<Button>().onClick.Invoke();
            Assert.Equal(maps[2], meta.currentMission);
            Assert.Equal(MetaGame.GameState.GamePlay, meta.gameState);
            Engine.Step(0.05f);
            // The grid holds the prototype plus one button per map, and another step adds none.
            Assert.Equal(maps.Length + 1, grid.childCount); // a second Start clones nothing more
        }

        [Fact]
        public void DebugOptionsReachAutoTestSystemAndTestModeButtonsWrap()
        {
            var (menu, meta, auto, _) = DebugMenu();
            string dir = ToolsAutoTestTests.NewDataDir();
            // "-" does not parse as a number, so the seed reads 0. With the seed toggle off, the
            // field is locked.
            menu.seedInputField.text = "-";
            menu.timeOnLevelsInputField.text = "5";
            menu.maxLoadsInputField.text = "3";
            menu.maxTestsInputField.text = "2";
            menu.stepToNextLevelToggle.isOn = true;
            // OnOptionsValueChanged copies the fields and the toggle into AutoTestSystem.
            menu.OnOptionsValueChanged();
            Assert.Equal(0, menu.seed);
            Assert.False(menu.seedInputField.interactable);
            Assert.Equal((5f, 0f, 3, 2, true), (auto.timeSpentOnLevels, auto.timeSpentBetweenLevels, auto.maxLoads, auto.maxTests, auto.stepToNextLevel));

            menu.useSeedToggle.isOn = true;
            menu.seedInputField.text = "-12";
            // With the toggle on, "-12" parses as a negative seed and the field unlocks.
            menu.OnOptionsValueChanged();
            Assert.Equal((true, -12), (menu.useSeed, menu.seed));
            Assert.True(menu.seedInputField.interactable);

            // Starting from 2, three presses give 1, 0 and -1; the minus button does not stop at
            // zero.
            menu.OnMaxTestsMinusButton();
            menu.OnMaxTestsMinusButton();
            menu.OnMaxTestsMinusButton();
            Assert.Equal("-1", menu.maxTestsInputField.text);

            int count = menu.testModeDropdown.options.Count;
            menu.testModeDropdown.value = count - 1;
            // Plus on the last mode wraps to the first, and minus on the first wraps back to the
            // last.
            menu.OnTestModePlusButton();
            Assert.Equal(0, menu.testModeDropdown.value);
            menu.OnTestModeMinusButton();
            Assert.Equal(count - 1, menu.testModeDropdown.value);

            menu.testModeDropdown.value = (int)AutoTestState.ChainLoading;
            // Loading by mission name starts the selected ChainLoading run and writes exactly one
            // report.
            menu.LoadMisson("AL02");
            Assert.Equal(AutoTestState.ChainLoading, auto.state);
            Assert.Equal(Missions.AL02, meta.currentMission);
            Assert.Single(Directory.GetFiles(dir, "*_ChainLoading_*.csv"));

            // The skirmish test mode is the entry the dropdown shows.
            menu.skirmishTestDropdown = Add<Dropdown>("SkirmishTestMode");
            menu.skirmishTestDropdown.options = Enum.GetNames(typeof(SkirmishAutoTestManager.SkirmishAutoTestMode)).Select(n => new Dropdown.OptionData(n)).ToList();
            menu.skirmishTestDropdown.value = (int)SkirmishAutoTestManager.SkirmishAutoTestMode.ClassicOnly;
            // SkirmishTestMode reads the dropdown's index as the enum value, so the options must
            // follow enum order.
            Assert.Equal(SkirmishAutoTestManager.SkirmishAutoTestMode.ClassicOnly, menu.SkirmishTestMode);
        }

        [Fact]
        public void ProfilerSectionAccumulatesFramesAndScalesThenClearsStats()
        {
            var s = new Profiler.Section("S", Profiler.Frame.Server) { data = new Profiler.SectionData { name = "S" } };
            // Each of ten frames records 5 calls and 100 self ticks. FrameEnd zeroes the current
            // counts and keeps the last self time as previous.
            for (int i = 0; i < 10; i++)
            {
                s.callCountCurrent = 5;
                s.selfTimeCurrent = 100;
                s.FrameEnd();
            }
            Assert.Equal((0, 0L, 100L), (s.callCountCurrent, s.selfTimeCurrent, s.selfTimePrevious));
            s.totalTime = 2000;
            // Scaled by 0.1, the 50 calls from ten frames give 5, 1000 self ticks give 100, and
            // totalTime 2000 gives 200, converted to ms by FromTickToMs.
            s.UpdateStats(0.1f);
            Assert.Equal(5f, s.data.callCount, 4);
            Assert.Equal(Profiler.Section.FromTickToMs(100), s.data.selfTime, 4);
            Assert.Equal(Profiler.Section.FromTickToMs(200), s.data.totalTime, 4);
            // No frames ended since the last update, so the second update yields zeros.
            s.UpdateStats(1f);
            Assert.Equal((0f, 0f), (s.data.callCount, s.data.selfTime));
            s.Reset();
            Assert.Equal(long.MaxValue, s.selfTimePrevious);
        }

        /// <summary>
        /// Width and height are read big-endian at offsets 16 and 20 of the IHDR chunk. The data of
        /// every chunk whose type starts "ID" is joined, stepping length plus 12 bytes of length,
        /// type and CRC. The 2-byte zlib header is skipped before inflating. Each row is one filter
        /// byte and then width×4 RGBA bytes, read directly, which holds for rows stored with filter
        /// type 0. For example, at 228 wide a row is 913 bytes.
        /// </summary>
        static Color32 PngPixel(byte[] png, int x, int y, out int width, out int height)
        {
            Func<int, int> be = o => (png[o] << 24) | (png[o + 1] << 16) | (png[o + 2] << 8) | png[o + 3];
            width = be(16);
            height = be(20);
            var idat = new MemoryStream();
            for (int o = 8; o < png.Length;)
            {
                int len = be(o);
                if (png[o + 4] == 'I' && png[o + 5] == 'D') idat.Write(png, o + 8, len);
                o += len + 12;
            }
            idat.Position = 2;
            var raw = new MemoryStream();
            using (var d = new DeflateStream(idat, CompressionMode.Decompress)) d.CopyTo(raw);
            byte[] r = raw.ToArray();
            // y counts from the bottom, as texture pixels do. In a 128-high image, y 5 is PNG row
            // 122, so x 10 starts at 122×913+1+40.
            int at = (height - 1 - y) * (width * 4 + 1) + 1 + x * 4; // PNG rows run from the top
            return new Color32(r[at], r[at + 1], r[at + 2], r[at + 3]);
        }

        [Fact]
        public void ScreenshotsWriteTheIconPngAndTheIncompatibleMarkIsBlendedByItsAlpha()
        {
            Engine.Reset();
            var cam = Add<Camera>("Main Camera");
            // TakeShot renders from the camera tagged MainCamera.
            cam.tag = "MainCamera";
            Directory.CreateDirectory(Application.temporaryCachePath); // the engine keeps this folder in place
            string path = TakeScreenShot.TakeShot();
            Assert.Equal(Application.temporaryCachePath + "/ScreenShot.png", path);
            PngPixel(File.ReadAllBytes(path), 0, 0, out int w, out int h);
            Assert.Equal((228, 128), (w, h));
            // The helper sets the camera's target texture back to null after the shot.
            Assert.Null(cam.targetTexture);

            var mark = new Texture2D(228, 128);
            var old = new Texture2D(228, 128);
            for (int x = 0; x < 228; x++)
                for (int y = 0; y < 128; y++)
                {
                    // The mark is red, with alpha 0 left of x 100 and alpha 1 from there on. The
                    // old shot is opaque blue.
                    mark.SetPixel(x, y, new Color(1f, 0f, 0f, x < 100 ? 0f : 1f));
                    old.SetPixel(x, y, new Color(0f, 0f, 1f, 1f));
                }
            mark.SetPixel(50, 60, new Color(1f, 0f, 0f, 0.5f));
            Engine.RegisterResource("UI/SaveGame/incompatible_save_icon", mark);
            byte[] png = File.ReadAllBytes(TakeScreenShot.MergeShotToIncompatible(old));
            // Where the mark's alpha is 0 the old blue shows; where it is 1 the mark's red covers
            // it.
            Assert.Equal(new Color32(0, 0, 255, 255), PngPixel(png, 10, 5, out _, out _));
            Assert.Equal(new Color32(255, 0, 0, 255), PngPixel(png, 200, 120, out _, out _));
            Color32 half = PngPixel(png, 50, 60, out _, out _);
            // A half-alpha pixel gives about 0.5×255 = 127.5 of both red and blue, and the range
            // allows for rounding.
            Assert.InRange(half.r, 126, 129);
            Assert.InRange(half.b, 126, 129);
        }
    }
}
