// The engine stand-in keeps one world (scenes, time, input) per process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
