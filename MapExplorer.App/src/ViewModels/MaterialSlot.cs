namespace MapExplorer.App.ViewModels;

public enum MaterialSlot { Left, Right }
