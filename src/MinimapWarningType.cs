/// <summary>
/// Kinds of minimap warning, sent between peers as an int and shown through
/// MiniMap.RegisterWarning.
/// </summary>
public enum MinimapWarningType
{
	Normal,
	POI,
	Reinforcement,
	AirstrikeWarning,
	NoTransportSpace,
	Ping,
	PingAttack,
	PingDefense,
}
