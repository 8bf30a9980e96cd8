using Xunit;

// The engine stand-in is static (one player loop, one set of scenes), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
