// The add-in keeps its state in statics (PluginDataStore, RevitContext, sessions), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
