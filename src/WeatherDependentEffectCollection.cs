/*
 * Plays or stops the Effect components on its direct children after rain starts, each at its own
 * random delay. Update waits for isRaining to turn true, then SetChangeTimes gives each effect a
 * time up to maxChangeTime seconds ahead. From then on ManageChange applies the action to every
 * effect whose time has passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WeatherDependentEffectCollection : MonoBehaviour
{
    public enum TriggerType
    {
        Rain
    }

    public enum ActionType
    {
        Play,
        Stop
    }

    public TriggerType triggerType;
    public ActionType actionType;
    internal List<Effect> effects = new List<Effect>();
    private bool alreadyTriggered;
    public float maxChangeTime = 10;
    /// <summary>
    /// One entry per effect in the same order; MaxValue means not yet scheduled.
    /// </summary>
    private List<float> changeTimes = new List<float>();
    private bool lastIsRaining;

    private bool isRaining
    {
        // Counts as raining when at least one weather setup exists and the current setup's rain
        // wetness is above 0.8.
        get { return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.weatherSetups.Count > 0 && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.deferredRainWetness > 0.8; }
    }

    void Start()
    {
        for(int index = 0; index < transform.childCount; index++)
        {
            Effect effect = transform.GetChild(index).GetComponent<Effect>();
            if(effect)
            {
                effects.Add(effect);
                changeTimes.Add(Single.MaxValue);
            }
        }
        lastIsRaining = isRaining;
    }

    void Update()
    {
        // With no child effects nothing happens, and since alreadyTriggered is never reset, only
        // ManageChange runs after the trigger.
        if(effects.Count == 0) ;
        else if(alreadyTriggered) ManageChange();
        else CheckWeatherConditions();
    }

    /// <summary>
    /// Runs every frame, so an effect that later changes state is switched back to the chosen
    /// action.
    /// </summary>
    private void ManageChange()
    {
        for(int i = 0; i < effects.Count; i++)
        {
            if(Time.timeSinceLevelLoad > changeTimes[i])
            {
                switch(actionType)
                {
                    case ActionType.Play:
                        if(!effects[i].IsPlaying())
                            effects[i].PlayEffect();
                        break;
                    case ActionType.Stop:
                        if(effects[i].IsPlaying())
                            effects[i].StopEffect(false);
                        break;
                }
            }
        }
    }

    private void CheckWeatherConditions()
    {
        switch(triggerType)
        {
            case TriggerType.Rain:
                // Only a change from not raining to raining triggers; rain already present at
                // Start does not, because lastIsRaining is set there.
                if(isRaining && !lastIsRaining)
                {
                    SetChangeTimes();
                    alreadyTriggered = true;
                }
                break;
        }
        lastIsRaining = isRaining;
    }

    private void SetChangeTimes()
    {
        for(int i = 0; i < changeTimes.Count; i++)
        {
            changeTimes[i] = (Time.timeSinceLevelLoad + UnityEngine.Random.Range(0, maxChangeTime));
        }
    }
}
