using Xunit;

// The tests share one X display, the Mono registry and the process environment (S7SIM_HOST_DIR):
// run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
