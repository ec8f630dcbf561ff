using Xunit;

// The stand-ins listen on fixed loopback addresses, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
