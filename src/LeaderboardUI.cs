/*
 * Declares an empty MetaGameSingleton component with no members of its own.
 */
using UnityEngine;

public class LeaderboardUI : MetaGameSingleton<LeaderboardUI>
{
}
