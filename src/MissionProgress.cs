using System;

/// <summary>
/// The saved progress of one mission in the player profile.
/// </summary>
[Serializable]
public class MissionProgress
{
	internal int star;
	internal int silverStar;
	internal bool easyModeSelected;
	internal bool challenge1;
	internal bool challenge2;
	internal int bestScore;
	internal GeneralType bestGeneral;
	internal bool[] isCompletedWithGeneral = new bool[Enum.GetValues(typeof(GeneralType)).Length];
	internal bool extraContentWasVisited;
}
