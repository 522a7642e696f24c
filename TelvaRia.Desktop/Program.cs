/*
 * Runs Velopack's startup handling before creating, initialising and running the WPF application.
 */
using Velopack;

namespace TelvaRia.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
