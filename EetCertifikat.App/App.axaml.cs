using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace EetCertifikat.App;

/// <summary>
/// Aplikace Avalonia: téma a hlavní okno průvodce.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The folder from --lanrivan goes to the window, so the installation search starts there.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new HlavniOkno(Program.RucniSlozka);

        base.OnFrameworkInitializationCompleted();
    }
}
