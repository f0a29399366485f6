// Names fill the debug menu's test mode dropdown in this order; its index is cast back to the enum.
public enum AutoTestState
{
    Off,
    None,
    ChainLoading,
    MissionTest,
    BenchmarkTest,
    SkirmishTest
}
