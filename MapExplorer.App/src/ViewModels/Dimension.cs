namespace MapExplorer.App.ViewModels;

/// <summary>The dimension tabs: Overworld / Nether / End.</summary>
public enum Dimension { Overworld, Nether, End }
