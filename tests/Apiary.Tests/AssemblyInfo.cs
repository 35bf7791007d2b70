using Xunit;

// The app keeps static state (Application.Current, DependencyService, the radio), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
