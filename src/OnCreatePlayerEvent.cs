/*
 * Carries a player id and, on dispatch, hands it to the game logic singleton's OnCreatePlayer.
 */
using UnityEngine;

internal class OnCreatePlayerEvent : ServerEvent
{
    private PlayerId player;

    public OnCreatePlayerEvent(PlayerId player)
    {
        this.player = player;
    }

    internal override void Dispatch()
    {
        MonoBehaviourSingleton<GameLogic>.instance.OnCreatePlayer(player);
    }
}
