// Tests set HOME and BELRAREX_DATA_DIR for the process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
