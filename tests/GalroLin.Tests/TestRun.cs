using Xunit;

// The app keeps its state in statics (Session, SharedObjects, the MIS Cache), so test classes run
// one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
