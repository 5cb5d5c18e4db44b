// Stand-in for the WebEPS API server, which can't be had here. It answers the two calls that
// MobileDeviceRegistrationCli makes, checks their signatures for real and keeps registered devices
// in memory. It listens on 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

WebEpsStubApp.Create(args).Run();

public static class WebEpsStubApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        // Replies keep the C# property names as their JSON keys, as WebEPS sends them.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var apiKey = app.Configuration["ClientApiKey"] ?? string.Empty;
        var apiSecret = app.Configuration["ClientApiSecret"] ?? string.Empty;
        using var serverRsa = RSA.Create(2048);
        var serverPublicKeyXml = serverRsa.ToXmlString(false);
        var devicePublicKeys = new ConcurrentDictionary<string, string>();

        // Any base path before "/{version}/{service}/{operation}" (such as "/WebEPS") is dropped.
        app.Use((context, next) =>
        {
            var segments = context.Request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);
            context.Request.Path = "/" + string.Join('/', segments.TakeLast(3));
            return next();
        });
        app.UseRouting();

        app.MapPost("/{version}/EndpointAdministration/RegisterMobileDevice", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            var expected = Convert.ToHexString(HMACSHA256.HashData(SecretKeyBytes(apiSecret), body));
            if (request.Headers["X-Key"] != apiKey ||
                !string.Equals(request.Headers["X-Signature"], expected, StringComparison.OrdinalIgnoreCase))
            {
                return Unauthorized("Invalid X-Key or HMAC signature.");
            }

            using var json = JsonDocument.Parse(body);
            var payload = json.RootElement;
            devicePublicKeys[payload.GetProperty("DeviceId").GetString()!] =
                payload.GetProperty("ClientPublicKey").GetString()!;
            var days = int.Parse(payload.GetProperty("KeyDurationInDays").GetString()!);
            return Results.Json(new
            {
                KeyExpirationUTC = DateTimeOffset.UtcNow.AddDays(days),
                ServerPublicKeyFormat = "XML",
                ServerPublicKey = serverPublicKeyXml
            });
        });

        app.MapPost("/{version}/PaymentTransactionManagement/InitializeSession", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            if (request.Headers["X-Key"] != apiKey)
            {
                return Unauthorized("Invalid X-Key.");
            }

            if (!devicePublicKeys.TryGetValue(request.Headers["X-DeviceId"].ToString(), out var publicKeyXml))
            {
                return Unauthorized("Device is not registered.");
            }

            using var deviceRsa = RSA.Create();
            deviceRsa.FromXmlString(publicKeyXml);
            var signature = request.Headers["X-Signature"].ToString();
            if (signature.Length % 2 != 0 || !signature.All(Uri.IsHexDigit) ||
                !deviceRsa.VerifyData(body, Convert.FromHexString(signature), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                return Unauthorized("Invalid RSA signature.");
            }

            using var json = JsonDocument.Parse(body);
            return Results.Json(new
            {
                SessionId = Guid.NewGuid().ToString("N"),
                Amount = json.RootElement.GetProperty("Amount").GetDouble()
            });
        });

        return app;
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    // An even-length, all-hex secret is its decoded bytes; any other secret is its UTF-8 bytes.
    private static byte[] SecretKeyBytes(string secret)
    {
        return secret.Length > 0 && secret.Length % 2 == 0 && secret.All(Uri.IsHexDigit)
            ? Convert.FromHexString(secret)
            : Encoding.UTF8.GetBytes(secret);
    }

    private static IResult Unauthorized(string error)
    {
        return Results.Json(new { Error = error }, statusCode: StatusCodes.Status401Unauthorized);
    }
}
