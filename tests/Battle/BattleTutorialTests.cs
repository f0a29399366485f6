using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	public class BattleTutorialTests : IDisposable
	{
		// GE01's camera tips name the location the camera must reach (TipCameraHardcore with "L_CamPos1" to "L_CamPos3"), and
		// the camera input ends such a tip once the camera is there (the tutorial types of the camera range). The camera starts
		// where the placeholder locations stand, so each tip ends as it starts and the script moves on to its selection step.
		[Fact]
		public void GE01sCameraTipsEndWhenTheCameraIsAtTheirLocationsAndTheScriptMovesOn()
		{
			var watch = StartTests.StartMission(Missions.GE01);
			Engine.SetMousePosition(new Vector3(960, 540));
			bool Reached() { var m = MonoBehaviourSingleton<Mission>.instance; return m && m.objectives.ToArray().OfType<GE01_Obj3>().Any(); }
			var clock = Stopwatch.StartNew();
			while (!Reached() && clock.Elapsed.TotalSeconds < 90)
			{
				System.Threading.Thread.Sleep(16);
				Engine.Step(1f / 60f);
				Assert.False(watch.Frame());
			}
			Assert.True(Reached());
		}

		public void Dispose() => Engine.Reset();
	}
}
