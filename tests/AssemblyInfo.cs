using Xunit;

// The libraries keep process-wide state (the log writer, the error reporter, Configuration): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
