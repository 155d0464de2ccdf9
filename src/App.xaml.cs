using System.Windows;
using RightClickWrangler.Services;

namespace RightClickWrangler;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // DiagnosticFixProcessService starts this program with these arguments to run one repair
        // in an isolated process: no window, and the repair's exit code.
        if (e.Args.Length == 3 && e.Args[0] == "--apply-diagnostic-fix")
        {
            Shutdown(DiagnosticFixProcessService.HandleCommand(e.Args[1], e.Args[2]));
            return;
        }

        new MainWindow().Show();
    }
}
