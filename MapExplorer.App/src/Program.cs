using Avalonia;

namespace MapExplorer.App;

static class Program
{
    [STAThread]
    static void Main(string[] args) => AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
