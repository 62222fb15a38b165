using Xunit;

// The program keeps per-save state in static fields (one UI thread), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
