/*
 * Sets the initialized flag in the singleton's Awake hook, after the base class's setup runs.
 */
using UnityEngine;



public class Settings : MetaGameSingleton<Settings>
{
    public bool initialized { get; private set; }

    override protected void OnAwake()
    {
        base.OnAwake();

        Init();
    }

    void Init()
    {
        initialized = true;
    }
}
