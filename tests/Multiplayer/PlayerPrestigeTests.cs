/*
 * Builds a minimal axis side in GameLogic with a maxPrestige of 1000: a human Player1 and a
 * computer Player2 that owns one fully captured flag. It attaches a domination air support to
 * Player2, adds prestige in two steps and checks where each amount lands, in the player's prestige
 * or in the air budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    // Player.AddPrestige: only prestige above the cap overflows into the domination air budget.
    public class PlayerPrestigeTests : IDisposable
    {
        /// <summary>
        /// The test resets the engine itself at its start; Dispose resets it again afterwards.
        /// </summary>
        public void Dispose() { Engine.Reset(); }

        [Fact]
        public void OnlyPrestigeAboveTheCapOverflowsIntoTheAirBudget()
        {
            Engine.Reset();
            new GameObject("MetaGame").AddComponent<MetaGame>();
            new GameObject("Multiplayer").AddComponent<Multiplayer>();
            var logic = new GameObject("GameLogic").AddComponent<GameLogic>();
            logic.multiplayerPrototype = ScriptableObject.CreateInstance<MultiplayerPrototype>();
            logic.multiplayerPrototype.captureTheFlag = new MultiplayerPrototype.CaptureTheFlag { maxPrestige = 1000 };
            var human = new GameObject("P1").AddComponent<Player>();
            human.ident = PlayerId.Player1;
            human.team = TeamId.AXIS;
            human.control = Player.ControlType.Human;
            logic.players.Add(human);
            var player = new GameObject("P2").AddComponent<Player>();
            player.ident = PlayerId.Player2;
            player.team = TeamId.AXIS;
            player.control = Player.ControlType.Computer;
            logic.players.Add(player);
            var prototype = ScriptableObject.CreateInstance<UnitPrototype>();
            prototype.subtype = Subtype.Captureable;
            // A Captureable unit that Player2 owns and has fully captured is the axis's one flag,
            // so the first entry of the threshold list applies.
            var flag = new ServerUnit { prototype = prototype, state = new UnitState(), name = "A" };
            flag.state.player = PlayerId.Player2;
            flag.state.captureState = 1f;
            logic.activeServerUnits.Add(flag);
            // The AI works for the axis team with no unit groups; the air support is tied to it.
            var ai = new NormalSkirmishAI(TeamId.AXIS, new List<UnitGroup>());
            // Threshold 50 caps prestige at 950; ratio 1 needs 100 prestige per budget point.
            player.dominationAirSupport = new DominationAIBehaviour.DominationModeAirSupport(
                new DominationAIBehaviour.DominationModeAirSupportParams { flagBudgetTresholds = new[] { 50 }, airBudgetIncrementRatio = 1 }, ai);

            player.prestige = 900;
            player.AddPrestige(40); // 940 stays under the cap: nothing overflows
            Assert.Equal((940, 0), (player.prestige, player.dominationAirSupport.CurrentBudget));
            player.AddPrestige(30); // 970 is 20 over the cap
            Assert.Equal((950, 20), (player.prestige, player.dominationAirSupport.CurrentBudget));
        }
    }
}
