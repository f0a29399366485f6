/*
 * Holds the unit group prefabs and one behaviour pair per AI strength, and chooses a player's
 * behaviour by the lobby's game type.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class SkirmishAIPrototype : ScriptableObject {

	[System.Serializable]
	public class SkirmishAIBehaviourContainer {
		public Player.AIStrength aiStrength;

		public DominationAIBehaviour domination;
		public ClassicAIBehaviour classic;
	}

	public GameObject mainUnitGroupPrefab;
	public GameObject supportUnitGroupPrefab;
	public GameObject scoutUnitGroupPrefab;
	public GameObject defenderUnitGroupPrefab;

	public List<SkirmishAIBehaviourContainer> aiBehaviourContainers = new List<SkirmishAIBehaviourContainer>();

	public  T GetPlayerAIBehaviour<T>(Player player) where T : SkirmishBaseAIBehaviour {

		// With no strength match, falls back to the first container. The result is null when the
		// list is empty, the game type is neither Normal nor Classic, or the behaviour is not of
		// type T.
		SkirmishAIBehaviourContainer container = aiBehaviourContainers.Find(bc => bc.aiStrength == player.aiStrength);
		if (container == null) {
			if (aiBehaviourContainers.Count <= 0) {
				Debug.LogError("Couldn't find a suitable AI behaviour for player " + player.playerName);
				return null;
			}
			container = aiBehaviourContainers.First();
		}

		switch(Multiplayer.instance.lobbySettings.gameType) {
		
		case GameType.Normal:
			
			return container.domination as T;
		
		case GameType.Classic:

			return container.classic as T;
		
		default:
			return null;
		}
	}
}
