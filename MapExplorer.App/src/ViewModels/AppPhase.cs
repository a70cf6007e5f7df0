namespace MapExplorer.App.ViewModels;

public enum AppPhase { Picker, Map }
