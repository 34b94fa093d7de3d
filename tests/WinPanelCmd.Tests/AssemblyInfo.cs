// The tests share one stand-in control and the PKI cache's approval of its host key: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
