using System.Security.Cryptography;
using RsaKeyGeneratorWpf.Services;
using RsaKeyGeneratorWpf.ViewModels;

namespace RsaKeyGeneratorWpf.Tests;

public sealed class MainViewModelTests : IDisposable
{
    private readonly string _outputDirectory = Directory.CreateTempSubdirectory("rsa-keys").FullName;
    private readonly List<bool> _appliedThemes = [];
    private readonly List<bool> _savedThemes = [];
    private readonly List<string> _savedDirectories = [];
    private readonly List<string> _copiedTexts = [];

    public void Dispose() => Directory.Delete(_outputDirectory, recursive: true);

    private MainViewModel CreateViewModel(bool initialIsDarkTheme = false)
    {
        return new MainViewModel(new RsaKeyGenerationService(), _appliedThemes.Add, _savedThemes.Add,
            _savedDirectories.Add, _copiedTexts.Add, initialIsDarkTheme, _outputDirectory)
        {
            OutputPrefix = "device"
        };
    }

    [Fact]
    public void GenerateKeys_WritesTheKeyFilesAndShowsTheFirst()
    {
        var viewModel = CreateViewModel();
        viewModel.KeySecret = "passphrase";
        viewModel.EncryptionStrength = "256";

        viewModel.GenerateKeysCommand.Execute(null);

        Assert.Equal("RSA key files generated successfully.", viewModel.StatusMessage);
        Assert.Equal(
            ["device.Private.pem", "device.Public.pem", "device.Public.xml"],
            viewModel.GeneratedFiles.Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(_outputDirectory, "device.Private.xml")));
        Assert.Equal(viewModel.GeneratedFiles[0], viewModel.SelectedGeneratedFile);
        Assert.StartsWith("-----BEGIN ENCRYPTED PRIVATE KEY-----", viewModel.SelectedFileContent);
        using var rsa = RSA.Create();
        rsa.ImportFromEncryptedPem(viewModel.SelectedFileContent, "passphrase");
        Assert.Equal(2048, rsa.KeySize);

        viewModel.KeySecret = "";
        viewModel.GenerateKeysCommand.Execute(null);

        Assert.Equal(
            ["device.Private.pem", "device.Private.xml", "device.Public.pem", "device.Public.xml"],
            viewModel.GeneratedFiles.Select(Path.GetFileName));
        Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", viewModel.SelectedFileContent);
    }

    [Fact]
    public void BadInput_IsRefused()
    {
        var viewModel = CreateViewModel();
        viewModel.KeySize = 1024;

        viewModel.GenerateKeysCommand.Execute(null);

        Assert.Equal("Error: Key size must be between 2048 and 16384. (Parameter 'KeySize')", viewModel.StatusMessage);
        Assert.Empty(viewModel.GeneratedFiles);
        viewModel.OutputPrefix = "  ";
        Assert.False(viewModel.GenerateKeysCommand.CanExecute(null));
    }

    [Fact]
    public void SelectingAnUnreadableFile_ReportsTheErrorInTheStatusLine()
    {
        var viewModel = CreateViewModel();

        viewModel.SelectedGeneratedFile = Path.Combine(_outputDirectory, "missing.pem");

        Assert.StartsWith("Error loading file:", viewModel.StatusMessage);
        Assert.Empty(viewModel.SelectedFileContent);
    }

    [Fact]
    public async Task Copy_SendsTextWithoutTrailingNewLinesAndShowsTheToast()
    {
        var viewModel = CreateViewModel();
        viewModel.SelectedFileContent = "-----BEGIN PUBLIC KEY-----\r\nABC\r\n\r\n";

        var copy = viewModel.CopySelectedFileContentCommand.ExecuteAsync(null);

        Assert.Equal(["-----BEGIN PUBLIC KEY-----\r\nABC"], _copiedTexts);
        Assert.True(viewModel.IsCopyToastVisible);
        Assert.Equal("Copied file contents to clipboard.", viewModel.CopyToastMessage);
        await copy;
        Assert.False(viewModel.IsCopyToastVisible);
    }

    [Fact]
    public void ThemeAndFolder_AreAppliedAndSaved()
    {
        var viewModel = CreateViewModel(initialIsDarkTheme: true);

        viewModel.IsDarkTheme = false;
        viewModel.OutputDirectory = "  ";
        viewModel.OutputDirectory = "other-keys";

        Assert.Equal([true, true, false], _appliedThemes);
        Assert.Equal([true, false], _savedThemes);
        Assert.Equal("Light", viewModel.ThemeToggleLabel);
        Assert.Equal([_outputDirectory, "other-keys"], _savedDirectories);
    }
}
