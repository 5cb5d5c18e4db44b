using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;

/// <summary>
/// Starts the WebEPS stand-in on a free 127.0.0.1 port and writes one device key pair: an
/// encrypted PKCS#8 private PEM and its public PEM.
/// </summary>
public sealed class WebEpsStubFixture : IAsyncLifetime
{
    public const string ApiKey = "KEY";
    public const string ApiSecret = "SECRET";
    public const string Password = "device-passphrase";

    private readonly string _keyDirectory = Directory.CreateTempSubdirectory("webeps-keys").FullName;
    private WebApplication? _app;

    public string ApiBaseUrl { get; private set; } = string.Empty;
    public string PrivatePemPath => Path.Combine(_keyDirectory, "device.Private.pem");
    public string PublicPemPath => Path.Combine(_keyDirectory, "device.Public.pem");

    public async Task InitializeAsync()
    {
        using var rsa = RSA.Create(2048);
        File.WriteAllText(PrivatePemPath, rsa.ExportEncryptedPkcs8PrivateKeyPem(Password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
        File.WriteAllText(PublicPemPath, rsa.ExportSubjectPublicKeyInfoPem());

        _app = WebEpsStubApp.Create(["--urls", "http://127.0.0.1:0", "--ClientApiKey", ApiKey, "--ClientApiSecret", ApiSecret]);
        await _app.StartAsync();
        ApiBaseUrl = _app.Urls.Single() + "/WebEPS";
    }

    public async Task DisposeAsync()
    {
        await _app!.DisposeAsync();
        Directory.Delete(_keyDirectory, recursive: true);
    }
}
