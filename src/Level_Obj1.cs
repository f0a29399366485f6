using System;
using UnityEngine;

/// <summary>
/// Objective logic with no behaviour of its own; it is created by Level's first objective.
/// </summary>
[System.Serializable]
public class Level_Obj1 : ObjectiveLogic
{
}
