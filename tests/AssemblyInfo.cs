using Xunit;

// The window tests share one Windows Forms message loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
