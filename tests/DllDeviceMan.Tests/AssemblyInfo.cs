using Xunit;

// The SDK stand-in is one per process, as the SDK is: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
