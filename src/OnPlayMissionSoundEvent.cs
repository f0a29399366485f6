/*
 * Server event that plays one of the mission's sounds, chosen by index, when dispatched.
 */
using UnityEngine;

internal class OnPlayMissionSoundEvent : ServerEvent
{
    private int id;

    public OnPlayMissionSoundEvent(int id)
    {
        this.id = id;
    }

    internal override void Dispatch()
    {
        // Negative or too-large ids are ignored silently instead of indexing out of range.
        if (id >= 0 && id < MonoBehaviourSingleton<Mission>.instance.missionSounds.Length)
        {
            MonoBehaviourSingleton<Mission>.instance.missionSounds[id].Play();
        }
    }
}
