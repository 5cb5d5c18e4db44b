// Console in/out are process-wide, so every test that redirects them lives in this one class and
// runs one at a time.
public class MobileDeviceRegistrationCliTests
{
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
}
