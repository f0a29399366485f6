using System;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	// Control groups: Ctrl + digit makes the selection a group (ControlGroupUI, as GameInput calls it); the digit
	// alone selects exactly that group. The ID lives in each unit's state (UnitState.controlGroupID).
	public class UnitsControlGroupTests : IDisposable
	{
		public void Dispose() { Engine.ReleaseKey(KeyCode.LeftControl); Engine.Reset(); }

		[Fact]
		public void CtrlDigitMakesTheSelectionAGroupAndTheDigitSelectsIt()
		{
			var logic = UnitsKit.World();
			logic.localPlayer = PlayerId.Player1;
			logic.feedbackPrototype = UnitsKit.Serialized(ScriptableObject.CreateInstance<FeedbackPrototype>());
			new GameObject("InGameUI").AddComponent<InGameUI>().audioSource = new GameObject("audio").AddComponent<AudioSource>();
			new GameObject("InfoPanelUI").AddComponent<InfoPanelUI>();
			new GameObject("GameInput").AddComponent<GameInput>();
			new GameObject("UnitRangeFeedbackManager").AddComponent<UnitRangeFeedbackManager>();
			// The group bar as its prefab holds it: ten group slots and the animation played on a new group.
			var ui = new GameObject("ControlGroupUI").AddComponent<ControlGroupUI>();
			ui.groups = new GameObject[10];
			for (int i = 0; i < ui.groups.Length; i++)
				ui.groups[i] = new GameObject("Group" + i);
			ui.groupAnim = new GameObject("GroupAnim");
			var image = new GameObject("Image");
			image.transform.parent = ui.groupAnim.transform;
			image.AddComponent<Animator>();
			var proto = UnitsKit.Prototype(UnitType.Infantry);
			var units = new Unit[4];
			for (int i = 0; i < units.Length; i++)
				units[i] = logic.clientUnitByIndex[UnitsKit.Create(proto, new Vector3(3 * i, 0, 0)).unitIdx];
			Assert.All(units, u => Assert.Equal(ControlGroupID.None, u.state.controlGroupID));

			// Units 0 and 1 selected, Ctrl+2: they join group 2 (index 1).
			units[0].isSelected = units[1].isSelected = true;
			Engine.PressKey(KeyCode.LeftControl);
			ui.SelectUnitGroup(ControlGroupID.Group2);
			Engine.ReleaseKey(KeyCode.LeftControl);
			Assert.Equal(ControlGroupID.Group2, units[0].serverUnit.state.controlGroupID);
			Assert.Equal(ControlGroupID.Group2, units[1].serverUnit.state.controlGroupID);
			Assert.Equal(ControlGroupID.None, units[2].serverUnit.state.controlGroupID);

			// Select 2 and 3 and press 1 after Ctrl+1: group 1 is theirs; the digit 2 alone then selects 0 and 1 only.
			units[0].isSelected = units[1].isSelected = false;
			units[2].isSelected = units[3].isSelected = true;
			Engine.PressKey(KeyCode.LeftControl);
			ui.SelectUnitGroup(ControlGroupID.Group1);
			Engine.ReleaseKey(KeyCode.LeftControl);
			ui.SelectUnitGroup(ControlGroupID.Group2);
			Assert.Equal(new[] { true, true, false, false }, Array.ConvertAll(units, u => u.isSelected));
			Assert.Equal(ControlGroupID.Group1, units[3].serverUnit.state.controlGroupID);

			// With only unit 1 selected, Ctrl+1 then Ctrl+2 (picking the group already picked would only move the
			// camera) rewrite both groups: 1 joins each, the unselected members leave.
			units[0].isSelected = false;
			Engine.PressKey(KeyCode.LeftControl);
			ui.SelectUnitGroup(ControlGroupID.Group1);
			ui.SelectUnitGroup(ControlGroupID.Group2);
			Engine.ReleaseKey(KeyCode.LeftControl);
			Assert.Equal(ControlGroupID.None, units[0].serverUnit.state.controlGroupID);
			Assert.Equal(ControlGroupID.Group2, units[1].serverUnit.state.controlGroupID);
			Assert.Equal(ControlGroupID.None, units[3].serverUnit.state.controlGroupID);
		}
	}
}
