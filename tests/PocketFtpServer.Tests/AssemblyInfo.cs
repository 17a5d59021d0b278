// The phone has one isolated store and one audio player: tests that use them run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
