/*
 * Holds tunable AI spreading and regrouping settings as an asset; the static instance returns
 * whichever asset GameLogic's singleton references, so one must be assigned there.
 */
using UnityEngine;

public class AIPrototype : ScriptableObject {

    [Tooltip("Spreading: maximum range")]
    public float spreadingMaxRange = 25;

    [Tooltip("Distance of one spreading move")]
    public float spreadingDistance = 5;

    [Tooltip("Delay before another new spreading action")]
    public float spreadingDelay = 5;

    [Tooltip("Group reorganization delay")]
    public float reorganizationDelay = 15;

    internal static AIPrototype instance { get { return MonoBehaviourSingleton<GameLogic>.instance.aiPrototype; } }
}
