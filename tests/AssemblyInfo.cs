// Many tests share static state (DataEntity.Log, Stone's Log, Dispatcher, FileStorage.Default,
// Settings.Instance, WebRequestFactory.Default), so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
