// 版本测试改写同一个测试宿主配置，不能并行
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
