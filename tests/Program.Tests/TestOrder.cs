// The tests share process-wide state (environment folders, the stand-in's pick queue, static settings): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
