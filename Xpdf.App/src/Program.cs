using Velopack;

namespace Xpdf.App;

/// <summary>
/// Custom main entry so VelopackApp.Build().Run() can intercept before WPF Run.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Runs before any WPF object exists, so the updater can act before the window opens.
        VelopackApp.Build().Run();
        var app = new Xpdf.App.App();
        // Called by hand because this custom Main replaces the generated one that would normally
        // load App's markup.
        app.InitializeComponent();
        app.Run();
    }
}
