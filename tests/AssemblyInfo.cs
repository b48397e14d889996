using Xunit;

// Configurator, LogManager, AppConfigurator and NLog keep process-wide state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
