using Xunit;

// The code under test keeps process-wide state (Logger, ConnectorSettings, the registry): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
