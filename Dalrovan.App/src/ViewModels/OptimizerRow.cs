namespace Dalrovan.App.ViewModels;

/// <summary>A startup item proposed for disabling.</summary>
public sealed record OptimizerRow(string Key, string Name, string Reason);
