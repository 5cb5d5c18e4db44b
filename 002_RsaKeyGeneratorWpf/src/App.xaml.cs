using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using RsaKeyGeneratorWpf.Services;
using RsaKeyGeneratorWpf.ViewModels;

namespace RsaKeyGeneratorWpf;

public partial class App : Application
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RsaKeyGeneratorWpf",
        "settings.json");

    private AppSettings _settings = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _settings = LoadSettings();

        var viewModel = new MainViewModel(
            new RsaKeyGenerationService(),
            ApplyTheme,
            isDarkTheme => SaveSettings(_settings with { IsDarkTheme = isDarkTheme }),
            outputDirectory => SaveSettings(_settings with { OutputDirectory = outputDirectory }),
            Clipboard.SetText,
            _settings.IsDarkTheme,
            string.IsNullOrWhiteSpace(_settings.OutputDirectory) ? ".\\keys" : _settings.OutputDirectory);

        MainWindow = new MainWindow { DataContext = viewModel };
        MainWindow.Show();
    }

    private void ApplyTheme(bool isDarkTheme)
    {
        SetBrush("WindowBackgroundBrush", isDarkTheme ? "#FF1E1E1E" : "#FFF5F5F5");
        SetBrush("PanelBackgroundBrush", isDarkTheme ? "#FF2D2D30" : "#FFFFFFFF");
        SetBrush("ForegroundBrush", isDarkTheme ? "#FFF1F1F1" : "#FF1E1E1E");
        SetBrush("BorderBrush", isDarkTheme ? "#FF3F3F46" : "#FFC8C8C8");
        SetBrush("AccentBrush", isDarkTheme ? "#FF3794FF" : "#FF0063B1");
    }

    private void SetBrush(string key, string color)
    {
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private static AppSettings LoadSettings()
    {
        return File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings()
            : new AppSettings();
    }

    private void SaveSettings(AppSettings settings)
    {
        _settings = settings;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
    }

    private sealed record AppSettings(bool IsDarkTheme = false, string? OutputDirectory = null);
}
