// Several tests point the per-user data folder at a temporary one through the environment, which
// the whole process shares.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
