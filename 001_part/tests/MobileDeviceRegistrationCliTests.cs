// Console in/out are process-wide, so every test that redirects them lives in this one class and
// runs one at a time.
public class MobileDeviceRegistrationCliTests(WebEpsStubFixture stub) : IClassFixture<WebEpsStubFixture>
{
    private string[] Common(string deviceId, params string[] args)
    {
        return
        [
            "--ApiBaseUrl", stub.ApiBaseUrl, "--ClientApiKey", WebEpsStubFixture.ApiKey, "--DeviceId", deviceId,
            "--CompanyNumber", "949", "--StoreNumber", "13", "--LaneNumber", "1", "--ClientApplicationName", "Tests",
            .. args
        ];
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string input, params string[] args)
    {
        var originalOut = Console.Out;
        var originalIn = Console.In;
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        try
        {
            var exitCode = await new MobileDeviceRegistrationCli(args).RunAsync();
            return (exitCode, output.ToString());
        }
        finally
        {
            Console.SetOut(originalOut);
            Console.SetIn(originalIn);
        }
    }

    [Fact]
    public async Task Help_PrintsParametersAndExample()
    {
        var (exitCode, output) = await RunAsync(string.Empty, "--help");

        Assert.Equal(0, exitCode);
        Assert.Contains("--ClientApplicationName", output);
        Assert.Contains("dotnet run --project 001_part/src -- --WebEpsType MobileRegistration", output);
        Assert.Contains("--ApiBaseUrl https://YOUR-HOST/WebEPS --", output);
    }

    [Theory]
    [InlineData("", "Error: Purchase flow does not support HMAC authentication. Use --AuthMode Rsa.",
        "--WebEpsType", "Purchase", "--AuthMode", "Hmac")]
    [InlineData("", "Error: MobileRegistration flow supports only HMAC authentication. Use --AuthMode Hmac.",
        "--WebEpsType", "MobileRegistration", "--AuthMode", "Rsa")]
    [InlineData("", "Error: SignatureEncoding Base64 is no longer supported. Use --SignatureEncoding Hex.",
        "--SignatureEncoding", "Base64")]
    [InlineData("   \n", "Error: ClientApiKey is required.", "--WebEpsType", "Purchase")]
    public async Task Refusals_PrintErrorAndExitOne(string input, string expected, params string[] args)
    {
        var (exitCode, output) = await RunAsync(input, args);

        Assert.Equal(1, exitCode);
        Assert.Contains(expected, output);
    }

    [Fact]
    public async Task RegisterThenPurchase_BothSucceedAgainstTheStandIn()
    {
        var (registerExit, registerOutput) = await RunAsync(string.Empty, Common("device-1",
            "--WebEpsType", "MobileRegistration", "--PublicPEMPath", stub.PublicPemPath,
            "--ClientApiSecret", WebEpsStubFixture.ApiSecret));
        var (purchaseExit, purchaseOutput) = await RunAsync(string.Empty, Common("device-1",
            "--WebEpsType", "Purchase", "--PrivatePEMPath", stub.PrivatePemPath,
            "--Password", WebEpsStubFixture.Password));

        Assert.Equal(0, registerExit);
        Assert.Contains("Status Code: 200 OK", registerOutput);
        Assert.Contains("MobileRegistration Response (typed)", registerOutput);
        Assert.Contains("ServerPublicKeyFormat: XML", registerOutput);
        Assert.Contains("ServerPublicKey: <RSAKeyValue><Modulus>", registerOutput);
        Assert.Equal(0, purchaseExit);
        Assert.Contains("LocalRsaSignatureVerify: True", purchaseOutput);
        Assert.Contains("\"Amount\":1.76", purchaseOutput);
    }

    [Fact]
    public async Task Register_WithWrongSecret_PrintsTheRejectionAndExitsOne()
    {
        var (exitCode, output) = await RunAsync(string.Empty, Common("device-2",
            "--WebEpsType", "MobileRegistration", "--PublicPEMPath", stub.PublicPemPath, "--ClientApiSecret", "WRONG"));

        Assert.Equal(1, exitCode);
        Assert.Contains("Status Code: 401 Unauthorized", output);
        Assert.Contains("HMAC signature", output);
    }

    [Fact]
    public async Task Purchase_WithWrongPassword_ExitsOne()
    {
        var (exitCode, output) = await RunAsync(string.Empty, Common("device-3",
            "--WebEpsType", "Purchase", "--PrivatePEMPath", stub.PrivatePemPath, "--Password", "wrong"));

        Assert.Equal(1, exitCode);
        Assert.Contains($"Error: Failed to decrypt private PEM at '{stub.PrivatePemPath}'", output);
    }

    [Fact]
    public async Task Register_AsksForTypeAndPemPathUntilValid()
    {
        var input = $"Refund\nMobileRegistration\nmissing.pem\n{stub.PublicPemPath}\n";

        var (exitCode, output) = await RunAsync(input, Common("device-4", "--ClientApiSecret", WebEpsStubFixture.ApiSecret));

        Assert.Equal(0, exitCode);
        Assert.Contains("Invalid WebEpsType. Allowed values: MobileRegistration, Purchase.", output);
        Assert.Contains("File not found:", output);
        Assert.Contains("Status Code: 200 OK", output);
    }
}
