using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Torletec.App;
using Torletec.App.Services;
using Torletec.App.ViewModels;
using Torletec.Core.Interfaces;
using Torletec.Data;
using Torletec.Imaging;
using Torletec.Platform;
using Torletec.Scanner;
using Torletec.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// Tests share the process environment (PATH, XDG_DATA_HOME) and the one App, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torletec.Tests;

public static class TestAppBuilder
{
    /// <summary>Avalonia's own warnings and errors (binding errors among them).</summary>
    public static readonly List<string> AvaloniaLog = new();

    /// <summary>
    /// LocalApplicationData and the freedesktop trash both follow XDG_DATA_HOME on Linux, so every
    /// database, thumbnail, state file and trashed file of the tests lands in one temporary folder.
    /// </summary>
    public static readonly string DataHome = Directory.CreateTempSubdirectory("torletec-tests-").FullName;

    [ModuleInitializer]
    internal static void PointDataHomeAtTemporaryFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    /// <summary>As Program.Main: Velopack first, then the App, here on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        Velopack.VelopackApp.Build().Run();
        Logger.Sink = new RecordingSink();
        return AppBuilder.Configure<App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    private sealed class RecordingSink : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values)
        {
            lock (AvaloniaLog) AvaloniaLog.Add($"{level} {area}: {messageTemplate} {string.Join(", ", values)}");
        }
    }
}

public static class Input
{
    /// <summary>A left click, with the keys held, in the middle of a control of a headless window.</summary>
    public static void Click(Window window, Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left, modifiers);
        window.MouseUp(point, MouseButton.Left, modifiers);
    }
}

/// <summary>Sets an environment variable until disposed, then puts its old value back.</summary>
public sealed class TemporaryVariable : IDisposable
{
    private readonly string _name;
    private readonly string? _original;

    public TemporaryVariable(string name, string? value)
    {
        _name = name;
        _original = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Puts a folder first on PATH, so its programs are found before the machine's.</summary>
    public static TemporaryVariable PathFirst(string folder) =>
        new("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    public void Dispose() => Environment.SetEnvironmentVariable(_name, _original);
}

public static class Programs
{
    /// <summary>
    /// Writes an executable script named <paramref name="name"/> into the folder that writes the
    /// arguments it gets, one a line, to <paramref name="output"/>.
    /// </summary>
    public static void WriteArgumentRecorder(string folder, string name, string output)
    {
        var script = Path.Combine(folder, name);
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{output}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}

public static class Images
{
    /// <summary>
    /// A picture of coloured bars and circles chosen by the seed: one seed always gives the same
    /// picture, two seeds give unrelated ones.
    /// </summary>
    public static string Draw(string path, int seed, int width = 320, int height = 240)
    {
        var random = new Random(seed);
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
            for (var i = 0; i < 8; i++)
            {
                using var paint = new SKPaint { Color = new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)) };
                canvas.DrawRect(random.Next(width), 0, width / 6f, height, paint);
                canvas.DrawCircle(random.Next(width), random.Next(height), height / 5f, paint);
            }
        }

        Save(bitmap, path);
        return path;
    }

    /// <summary>Writes a resized copy of an image, encoded by the target's extension.</summary>
    public static string Resize(string source, string path, double scale)
    {
        using var original = SKBitmap.Decode(source);
        using var resized = original.Resize(new SKImageInfo((int)(original.Width * scale), (int)(original.Height * scale)), SKFilterQuality.High);
        Save(resized, path);
        return path;
    }

    private static void Save(SKBitmap bitmap, string path)
    {
        var format = Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
    }
}

/// <summary>
/// A temporary library: a folder of images, its own SQLite file made through AddData, and a
/// MainWindowViewModel built from the real services as the App builds it.
/// </summary>
public sealed class Library : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("torletec-library-").FullName;
    public string Folder => Path.Combine(Root, "pictures");
    public ServiceProvider Services { get; }
    public TorletecDbContext Db => Services.GetRequiredService<TorletecDbContext>();
    public IThumbnailService Thumbnails => Services.GetRequiredService<IThumbnailService>();
    private MainWindowViewModel? _vm;

    public Library()
    {
        Directory.CreateDirectory(Folder);
        var services = new ServiceCollection();
        services.AddData(Path.Combine(Root, "library.db")).AddScanner().AddImaging().AddPlatform();
        services.AddSingleton<ILocalizationService>(new LocalizationService());
        services.AddSingleton<MainWindowViewModel>();
        Services = services.BuildServiceProvider();
        Db.Database.EnsureCreated();
    }

    /// <summary>Adds the picture folder to the library, as the Add Folder dialog would.</summary>
    public Library WithFolder(bool enabled = true)
    {
        Db.LibraryFolders.Add(new Core.Entities.LibraryFolder
        {
            Name = "pictures", Path = Folder, IsEnabled = enabled, IncludeSubfolders = true, CreatedAt = DateTime.UtcNow
        });
        Db.SaveChanges();
        return this;
    }

    public string Draw(string name, int seed) => Images.Draw(Path.Combine(Folder, name), seed);

    /// <summary>Makes the view model and waits for its first load, which ends with the counts.</summary>
    public async Task<MainWindowViewModel> OpenAsync()
    {
        var vm = _vm = Services.GetRequiredService<MainWindowViewModel>();
        await Until(() => vm.NavigationItems[3].Count is not null);
        return vm;
    }

    /// <summary>The gallery's file names, sorted.</summary>
    public static List<string> Names(MainWindowViewModel vm) => vm.Images.Select(i => i.FileName).Order().ToList();

    /// <summary>Scans, then lets the reloads the scan started finish.</summary>
    public async Task<MainWindowViewModel> OpenScannedAsync()
    {
        var vm = await OpenAsync();
        await vm.ScanCommand.ExecuteAsync(null);
        await Settle();
        return vm;
    }

    /// <summary>
    /// Lets work the view model started without awaiting (reloads, counts, thumbnails) run on the
    /// UI thread before the test looks.
    /// </summary>
    public static Task Settle() => Task.Delay(400);

    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        _vm?.StopBackgroundScanning();
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}
