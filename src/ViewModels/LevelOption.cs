namespace QualeRen.Windows.ViewModels;

/// <summary>Dropdown option for a class/year level.</summary>
public sealed record LevelOption(string Id, string Label);
