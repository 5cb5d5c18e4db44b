/*
 * Holds the form state for RSA key generation and runs generation through the injected service. It
 * lists the returned file paths and loads the selected file's text for display. That text can be
 * copied to the clipboard, which shows a toast that hides itself after a delay. Theme and
 * output-directory changes go out through constructor callbacks that apply and persist them. The
 * only shared mutable field is the cancellation source that ties each toast to its own hide timer.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RsaKeyGeneratorWpf.Services;

namespace RsaKeyGeneratorWpf.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly RsaKeyGenerationService _rsaKeyGenerationService;
    private readonly Action<bool> _applyTheme;
    private readonly Action<bool> _saveThemePreference;
    private readonly Action<string> _saveOutputDirectoryPreference;
    private readonly Action<string> _copyToClipboard;
    /// <summary>
    /// Belongs to the most recent toast; cancelling it stops an older hide timer so that timer
    /// cannot hide a newer toast.
    /// </summary>
    private CancellationTokenSource? _copyToastCts;

    /// <summary>
    /// Re-evaluates GenerateKeysCommand, which is enabled only while the prefix has non-whitespace
    /// text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateKeysCommand))]
    public partial string OutputPrefix { get; set; } = string.Empty;

    /// <summary>
    /// The constructor always overwrites this value with initialOutputDirectory.
    /// </summary>
    [ObservableProperty]
    public partial string OutputDirectory { get; set; } = ".\\keys";

    [ObservableProperty]
    public partial int KeySize { get; set; } = 2048;

    [ObservableProperty]
    public partial string KeySecret { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EncryptionStrength { get; set; } = "128";

    [ObservableProperty]
    public partial int PasswordBasedKeyDerivation { get; set; } = 2048;

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "Ready.";

    [ObservableProperty]
    public partial bool IsDarkTheme { get; set; }

    [ObservableProperty]
    public partial bool IsCopyToastVisible { get; set; }

    [ObservableProperty]
    public partial bool IsToastSuccess { get; set; }

    [ObservableProperty]
    public partial string CopyToastMessage { get; set; } = "Copied to clipboard.";

    public ObservableCollection<string> GeneratedFiles { get; } = new();

    [ObservableProperty]
    public partial string? SelectedGeneratedFile { get; set; }

    /// <summary>
    /// Copy is disabled while the content is empty or whitespace, because HasSelectedFileContent is
    /// its CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopySelectedFileContentCommand))]
    public partial string SelectedFileContent { get; set; } = string.Empty;

    /// <summary>
    /// These are computed with no backing field, so the change hooks raise their notifications by
    /// hand.
    /// </summary>
    public bool HasSecret => !string.IsNullOrWhiteSpace(KeySecret);
    public bool HasSelectedFileContent => !string.IsNullOrWhiteSpace(SelectedFileContent);
    public string ThemeToggleLabel => IsDarkTheme ? "Dark" : "Light";

    public MainViewModel(
        RsaKeyGenerationService rsaKeyGenerationService,
        Action<bool> applyTheme,
        Action<bool> saveThemePreference,
        Action<string> saveOutputDirectoryPreference,
        Action<string> copyToClipboard,
        bool initialIsDarkTheme,
        string initialOutputDirectory)
    {
        _rsaKeyGenerationService = rsaKeyGenerationService;
        _applyTheme = applyTheme;
        _saveThemePreference = saveThemePreference;
        _saveOutputDirectoryPreference = saveOutputDirectoryPreference;
        _copyToClipboard = copyToClipboard;

        // The callbacks are assigned first because setting these properties runs the change hooks
        // that call them.
        OutputDirectory = initialOutputDirectory;
        IsDarkTheme = initialIsDarkTheme;
        // Needed because the theme hook fires only when the value actually changes; with
        // initialIsDarkTheme false, the field already holds false and the hook never runs.
        _applyTheme(IsDarkTheme);
    }

    partial void OnOutputDirectoryChanged(string value)
    {
        // Blank or whitespace paths are never persisted; any other edit is saved right away.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _saveOutputDirectoryPreference(value);
        }
    }

    partial void OnKeySecretChanged(string value)
    {
        OnPropertyChanged(nameof(HasSecret));
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        OnPropertyChanged(nameof(ThemeToggleLabel));
        _applyTheme(value);
        _saveThemePreference(value);
    }

    /// <summary>
    /// Null or blank selections clear the viewer, and a failed read also clears it, so an earlier
    /// file's text never stays on screen.
    /// </summary>
    partial void OnSelectedGeneratedFileChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            SelectedFileContent = string.Empty;
            return;
        }

        try
        {
            SelectedFileContent = File.ReadAllText(value);
            StatusMessage = $"Loaded {Path.GetFileName(value)}.";
        }
        catch (Exception ex)
        {
            SelectedFileContent = string.Empty;
            StatusMessage = $"Error loading file: {ex.Message}";
        }
    }

    private bool CanGenerateKeys() => !string.IsNullOrWhiteSpace(OutputPrefix);

    [RelayCommand(CanExecute = nameof(CanGenerateKeys))]
    private void GenerateKeys()
    {
        try
        {
            // Resetting first means a failed run leaves an empty list rather than stale paths from
            // the previous run.
            GeneratedFiles.Clear();
            SelectedGeneratedFile = null;
            SelectedFileContent = string.Empty;

            // A blank secret is passed as null, so the service never receives whitespace as a
            // secret.
            var request = new KeyGenerationRequest(
                KeySize,
                OutputPrefix.Trim(),
                OutputDirectory.Trim(),
                string.IsNullOrWhiteSpace(KeySecret) ? null : KeySecret,
                EncryptionStrength,
                PasswordBasedKeyDerivation);

            var generatedPaths = _rsaKeyGenerationService.Generate(request);

            foreach (var path in generatedPaths)
            {
                GeneratedFiles.Add(path);
            }

            // Setting the selection triggers its hook, which loads the first file. An empty result
            // yields null and clears the viewer.
            SelectedGeneratedFile = generatedPaths.FirstOrDefault();
            StatusMessage = "RSA key files generated successfully.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedFileContent))]
    private async Task CopySelectedFileContent()
    {
        // Only trailing CR and LF are removed, so "ABC\r\n\r\n" becomes "ABC" while trailing
        // spaces are kept.
        var content = SelectedFileContent.TrimEnd('\r', '\n');

        _copyToClipboard(content);
        StatusMessage = "Selected file contents copied to clipboard with trailing new lines removed.";
        await ShowTransientToastAsync("Copied file contents to clipboard.");
    }

    /// <summary>
    /// Each call supersedes the last one. If toast A starts at 0 ms and toast B at 1000 ms, A's
    /// delay is cancelled and B hides at 2800 ms.
    /// </summary>
    public async Task ShowTransientToastAsync(string message, bool isSuccess = false)
    {
        _copyToastCts?.Cancel();
        _copyToastCts = new CancellationTokenSource();
        var token = _copyToastCts.Token;

        CopyToastMessage = message;
        IsToastSuccess = isSuccess;
        IsCopyToastVisible = true;

        try
        {
            // Cancelling the token makes the delay throw TaskCanceledException, which skips hiding
            // the toast.
            await Task.Delay(1800, token);
            IsCopyToastVisible = false;
        }
        catch (TaskCanceledException)
        {
            // Ignore if another toast started.
        }
    }
}
