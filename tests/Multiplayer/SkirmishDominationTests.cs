/*
 * Exercises the domination skirmish AI against a GameLogic whose MultiplayerPrototype caps
 * prestige at 1000, flags at 5 and units at 40, with tier thresholds 0, 0.3 and 0.6. The
 * constructor adds an axis human, an axis computer and an allied computer. Flag puts captureable
 * units into activeServerUnits, and Behaviour builds a DominationAIBehaviour with three empty
 * tiers. Each test then checks one part: the purchase tier, the random scout type, the air budget
 * and the destination of a help request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Tier = DominationAIBehaviour.PurchaseTierAIDescriptor;

namespace Tests
{
    // The domination (Normal) skirmish AI: flags, purchase tiers, air budget and help requests.
    public class SkirmishDominationTests : IDisposable
    {
        readonly GameLogic logic;
        readonly MultiplayerPrototype proto;

        public SkirmishDominationTests()
        {
            Engine.Reset();
            new GameObject("MetaGame").AddComponent<MetaGame>();
            new GameObject("Multiplayer").AddComponent<Multiplayer>();
            logic = new GameObject("GameLogic").AddComponent<GameLogic>();
            proto = logic.multiplayerPrototype = ScriptableObject.CreateInstance<MultiplayerPrototype>();
            proto.captureTheFlag = new MultiplayerPrototype.CaptureTheFlag { maxPrestige = 1000, globalFlagMax = 5, globalUnitMax = 40, tierThresholds = new[] { 0f, 0.3f, 0.6f } };
            // Player 1 (local, human) and player 2 (computer) are the axis; player 3 (computer) the allies.
            AddPlayer(PlayerId.Player1, TeamId.AXIS, Player.ControlType.Human);
            AddPlayer(PlayerId.Player2, TeamId.AXIS, Player.ControlType.Computer);
            AddPlayer(PlayerId.Player3, TeamId.ALLIES, Player.ControlType.Computer);
        }

        public void Dispose() { Engine.Reset(); }

        /// <summary>
        /// Players are added in call order, so logic.players[1] is the axis computer Player2.
        /// </summary>
        Player AddPlayer(PlayerId id, TeamId team, Player.ControlType control)
        {
            var p = new GameObject(id.ToString()).AddComponent<Player>();
            p.ident = id;
            p.team = team;
            p.control = control;
            p.prestige = 0;
            logic.players.Add(p);
            return p;
        }

        /// <summary>
        /// Each flag gets its own Captureable prototype; captured defaults to 1, fully taken.
        /// </summary>
        ServerUnit Flag(string name, float x, float z, PlayerId owner, float captured = 1f)
        {
            var prototype = ScriptableObject.CreateInstance<UnitPrototype>();
            prototype.subtype = Subtype.Captureable;
            var unit = new ServerUnit { prototype = prototype, state = new UnitState(), name = name };
            unit.state.serverState.position = new Vector3(x, 0f, z);
            unit.state.player = owner;
            unit.state.captureState = captured;
            logic.activeServerUnits.Add(unit);
            return unit;
        }

        /// <summary>
        /// flagWeight scales only the flag ratio; the other three weights are 1, and there is one
        /// tier for each threshold.
        /// </summary>
        static DominationAIBehaviour Behaviour(float flagWeight = 1f) => new DominationAIBehaviour
        {
            tierRequirementMultipliers = new DominationAIBehaviour.TierRequirementMultipliers { flagRatio = flagWeight, globalFlagRatio = 1f, prestigeRatio = 1f, unitRatio = 1f },
            purchaseTiers = { new Tier(), new Tier(), new Tier() },
        };

        [Fact]
        public void PurchaseTierIsTheLastThresholdTheWeightedValueReaches()
        {
            var b = Behaviour();
            // 3 of 10 flags: flag ratio 0.3, global ratio 3/5 (both capped at globalFlagMax 5); prestige 0.9, units 0.5.
            string desc = b.GetCurrentTierDescription(3, 10, 900, 20);
            Assert.StartsWith("FR 0.30 - GFR 0.60 - PR 0.90 - UR 0.50 - Total 0.5", desc);
            Assert.Same(b.purchaseTiers[1], b.GetCurrentTier(3, 10, 900, 20)); // (0.3+0.6+0.9+0.5)/4 = 0.575
            // Holding nothing gives a total of 0, which only the first threshold reaches.
            Assert.Same(b.purchaseTiers[0], b.GetCurrentTier(0, 10, 0, 0));
            // Every ratio at or above 1 puts the total above 0.6, the last threshold.
            Assert.Same(b.purchaseTiers[2], b.GetCurrentTier(10, 10, 5000, 100));
            Assert.Same(b.purchaseTiers[2], b.GetCurrentTier(5, 5, 200, 8)); // 0.6 exactly: (1+1+0.2+0.2)/4
            // (1 + 1 + 196/1000 + 7/40)/4 = (1 + 1 + 0.196 + 0.175)/4 ≈ 0.593.
            Assert.Same(b.purchaseTiers[1], b.GetCurrentTier(5, 5, 196, 7)); // just below 0.6
            // A weight above 1 caps the weighted ratio sooner: 3/10 * 2 = 0.6.
            Assert.StartsWith("FR 0.60 -", Behaviour(2f).GetCurrentTierDescription(3, 10, 0, 0));
            // Fewer tiers than thresholds: the last tier stands for the rest.
            b.purchaseTiers.RemoveAt(2);
            // With two tiers the total still reaches the third threshold, and tier 1 is returned.
            Assert.Same(b.purchaseTiers[1], b.GetCurrentTier(10, 10, 5000, 100));
        }

        [Fact]
        public void RandomScoutIsChosenOnceAsInfantryOrLightTankUntilRandomizedAgain()
        {
            var scout = new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.RandomScout };
            var seen = new HashSet<SkirmishOrderPrototype.SkirmishUnitType>();
            // A fixed seed makes the hundred draws repeat from run to run.
            ServerRandom.SetSeed(5);
            for (int i = 0; i < 100; i++)
            {
                var first = scout.GetUnitType();
                // Asking twice without randomizing gives the same type.
                Assert.Equal(first, scout.GetUnitType());
                seen.Add(first);
                scout.RandomizeScoutType();
            }
            // Across the draws both Infantry and LightTank came up, and nothing else.
            Assert.True(seen.SetEquals(new[] { SkirmishOrderPrototype.SkirmishUnitType.Infantry, SkirmishOrderPrototype.SkirmishUnitType.LightTank }));

            var tank = new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.HeavyTank };
            // Randomizing leaves a non-scout type as it was.
            tank.RandomizeScoutType();
            Assert.Equal(SkirmishOrderPrototype.SkirmishUnitType.HeavyTank, tank.GetUnitType());
        }

        [Fact]
        public void AirBudgetGrowsWithPrestigeUpToTheThresholdOfTheFlagsHeld()
        {
            Flag("A", 0, 0, PlayerId.Player2);
            var b = Flag("B", 10, 0, PlayerId.Player1);
            var c = Flag("C", 20, 0, PlayerId.Player2, 0.5f); // not fully captured
            var ai = new NormalSkirmishAI(TeamId.AXIS, new List<UnitGroup>());
            // A and B count, owned by the two axis players; C does not, being half captured.
            Assert.Equal(2, ai.NumOfOwnedRealFlags);

            var support = new DominationAIBehaviour.DominationModeAirSupport(new DominationAIBehaviour.DominationModeAirSupportParams { flagBudgetTresholds = new[] { 5, 8 }, airBudgetIncrementRatio = 50 }, ai);
            // Two flags select the second threshold, 8.
            Assert.Equal(8, support.CurrentBudgetThreshold);
            support.AddPrestige(5, 0); // ratio 50: two prestige a point
            Assert.Equal(2, support.CurrentBudget);
            // 6 prestige × 50 / 100 gives 3 points in all.
            support.AddPrestige(1, 0); // with the one left over, a third point
            Assert.Equal(3, support.CurrentBudget);
            support.AddPrestige(0, 4); // overflow goes straight in
            Assert.Equal(7, support.CurrentBudget);
            // 20 prestige would add 10 points, but the budget stops at the threshold 8.
            support.AddPrestige(20, 0);
            Assert.Equal(8, support.CurrentBudget);

            c.state.captureState = 1f; // a third flag: past the list the last threshold holds
            Assert.Equal(8, support.CurrentBudgetThreshold);
            b.state.player = PlayerId.Player3;
            c.state.player = PlayerId.Player3; // one flag left
            // With one flag the threshold is 5, and the budget of 8 is cut down to it.
            support.OnFlagCountChanged();
            Assert.Equal(5, support.CurrentBudget);

            var computer = logic.players[1];
            computer.prestige = 10;
            // A purchase of 6 against a budget of 5 is refused.
            support.OnAirSupportPurchase(computer, 6);
            Assert.Equal(5, support.CurrentBudget); // cannot afford: nothing changes
            // With the last argument true, the budget's 5 points are spent and the missing point
            // comes out of the computer's prestige, from 10 to 9.
            support.OnAirSupportPurchase(computer, 6, true);
            Assert.Equal((0, 9), (support.CurrentBudget, computer.prestige)); // the prestige pays the shortfall
        }

        [Fact]
        public void HelpRequestDefendsAnOwnedFlagCapturesOthersAndAttacksFarFromFlags()
        {
            // Own at x 0 belongs to Player2, Half at x 100 is Player2's but half captured, and
            // Enemy at x 200 belongs to the allied Player3.
            Flag("Own", 0, 0, PlayerId.Player2);
            Flag("Half", 100, 0, PlayerId.Player2, 0.5f);
            Flag("Enemy", 200, 0, PlayerId.Player3);
            var ai = new NormalSkirmishAI(TeamId.AXIS, new List<UnitGroup>());

            // (30, 0, 30) is about 42.4 from Own, the only flag within 50, and Own is held, so it
            // is defended.
            Assert.Equal(TeamRequestAction.DefendLocation, ai.GetTeamRequestDestinationByPosition(new Vector3(30, 0, 30), out var target));
            Assert.Equal("Own", target.unit.name);
            // (70, 0, 0) is 30 from Half and 70 from Own; the half-captured flag counts as one to
            // capture.
            Assert.Equal(TeamRequestAction.CaptureLocation, ai.GetTeamRequestDestinationByPosition(new Vector3(70, 0, 0), out target));
            Assert.Equal("Half", target.unit.name); // nearer than Own
            // (249, 0, 0) is 49 from Enemy, just inside the range.
            Assert.Equal(TeamRequestAction.CaptureLocation, ai.GetTeamRequestDestinationByPosition(new Vector3(249, 0, 0), out target));
            Assert.Equal("Enemy", target.unit.name);
            // 50 units is the farthest a flag is taken for the clicked point.
            Assert.Equal(TeamRequestAction.AttackAtLocation, ai.GetTeamRequestDestinationByPosition(new Vector3(150, 0, 1), out target));
            Assert.Null(target);
        }
    }
}
