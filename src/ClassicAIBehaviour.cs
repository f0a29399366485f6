/*
 * Serializable classic-mode AI behaviour that adds nothing to the shared skirmish base settings.
 */
using UnityEngine;

[System.Serializable]
public class ClassicAIBehaviour : SkirmishBaseAIBehaviour
{

}
