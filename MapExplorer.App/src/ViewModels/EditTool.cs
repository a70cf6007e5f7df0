namespace MapExplorer.App.ViewModels;

public enum EditTool { Paint, Fill, Copy, Paste, Picker }
