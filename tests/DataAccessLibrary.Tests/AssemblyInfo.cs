using Xunit;

// The tests share DataBase.Instance and the in-process web state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
