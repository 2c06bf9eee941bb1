// Later tests share environment variables and ports, so collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
