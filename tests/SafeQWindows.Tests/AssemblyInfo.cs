using Xunit;

// The tests share forms, the registry and the console: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
