using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Torletec.App.Services;
using Torletec.App.ViewModels;
using Torletec.App.Views;
using Torletec.Data;
using Torletec.Imaging;
using Torletec.Platform;
using Torletec.Scanner;

namespace Torletec.App;

public partial class App : Application
{
    /// <summary>
    /// Built once the framework is up; view models look the main window up here.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        services.AddData();
        services.AddScanner();
        services.AddImaging();
        services.AddPlatform();
        // Created here, after the Application exists, so its text reaches the resources.
        services.AddSingleton<ILocalizationService>(new LocalizationService());
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<Window>(provider => new MainWindow
        {
            DataContext = provider.GetRequiredService<MainWindowViewModel>()
        });
        Services = services.BuildServiceProvider();

        Services.GetRequiredService<TorletecDbContext>().Database.EnsureCreated();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = Services.GetRequiredService<Window>();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
