/*
 * Test driver that, five seconds after server start, attack-moves the units of G_player in
 * formation to L_AttackMoveTo.
 */
using Kite;
using UnityEngine;

public class ZalsanexTest_MissionTest : MissionTest
{
	protected override void OnServerStart()
	{
		DelayCall( 5.0f, delegate {
			AttackMoveToPointWithFormation (GetUnitGroup("G_player").units, GetLocation ("L_AttackMoveTo"), 6, false, null, null, 0);
		});
	}
	
	protected override void OnServerUpdate()
	{
	}
}
