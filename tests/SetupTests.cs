using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ArcanumLauncherSetup;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Setup.Tests.TestApp))]

namespace Setup.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class SetupTests
{
    [AvaloniaFact]
    public void Cancel_ClosesReadyWindow()
    {
        var window = new MainWindow();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        Assert.Equal("Готовий до завантаження.", window.FindControl<TextBlock>("Status")!.Text);
        Assert.True(window.FindControl<Button>("InstallBtn")!.IsEnabled);

        window.FindControl<Button>("CancelBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(closed);
    }
}
