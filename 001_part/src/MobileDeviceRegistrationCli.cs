/*
 * Builds a JSON request for one of two flows, mobile device registration or purchase session
 * initialization, signs it, posts it over HTTP and prints a colored report of the request and the
 * response. RunAsync drives the whole run: arguments are parsed into an AppOptions instance, and
 * missing values are filled from defaults or console prompts. The body is then serialized once,
 * and that same string is both signed and sent as content, so the signature covers exactly what is
 * transmitted. Registration signs with HMAC-SHA256 keyed by the client secret and embeds a public
 * key converted to RSA XML. Purchase signs with RSA-SHA256 using an encrypted private PEM and
 * checks its own signature locally before sending. The exit code is 0 only when the server answers
 * with a success status.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal sealed class MobileDeviceRegistrationCli
{
    private static readonly MobileDeviceRegistrationJsonContext JsonContext = new(new JsonSerializerOptions
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    });
    /// <summary>
    /// Raw command-line arguments, kept so that HasFlag can scan them before ParseArguments turns
    /// them into options.
    /// </summary>
    private readonly string[] _args;

    public MobileDeviceRegistrationCli(string[] args)
    {
        _args = args;
    }

    /// <summary>
    /// Runs the steps in a fixed order and returns the process exit code: 0 for help or a success
    /// status, and 1 for a non-success status or any exception.
    /// </summary>
    public async Task<int> RunAsync()
    {
        try
        {
            // Help is checked on the raw arguments before parsing, so a help flag in any position
            // prints usage and exits without prompting.
            if (HasFlag("--help") || HasFlag("-h") || HasFlag("-?"))
            {
                PrintHelp();
                return 0;
            }

            var options = ParseArguments(_args);
            // A blank or missing base URL falls back to the built-in default.
            options.ApiBaseUrl = string.IsNullOrWhiteSpace(options.ApiBaseUrl)
                ? "https://webeps-lab.example/WebEPS"
                : options.ApiBaseUrl;
            // The type must be resolved first because ResolveAuthMode picks its default from it.
            options.Type = ResolveWebEpsType(options.Type);
            options.AuthMode = ResolveAuthMode(options.Type.Value, options.AuthMode);
            options.SignatureEncoding = ResolveSignatureEncoding(options.SignatureEncoding);
            // Rejects a mismatched type and auth mode before anything else is prompted, so the
            // user is not asked for credentials that would be rejected.
            ValidateAuthModeForType(options.Type.Value, options.AuthMode.Value);
            // Only registration embeds a public key in the body, so only that flow asks for the
            // public PEM.
            if (options.Type == WebEpsType.MobileRegistration)
            {
                options.PublicPemPath = ResolvePublicPemPath(options.PublicPemPath);
            }

            // Each value is prompted in this order when missing or whitespace-only; a blank answer
            // throws and ends the run with exit code 1.
            options.ClientApiKey = RequireValue(options.ClientApiKey, "ClientApiKey");
            options.DeviceId = RequireValue(options.DeviceId, "DeviceId");
            options.CompanyNumber = RequireValue(options.CompanyNumber, "CompanyNumber");
            options.StoreNumber = RequireValue(options.StoreNumber, "StoreNumber");
            options.LaneNumber = RequireValue(options.LaneNumber, "LaneNumber");
            options.ClientApplicationName = RequireValue(options.ClientApplicationName, "ClientApplicationName");
            // Always set to a constant, whatever the arguments contain; it is sent as the
            // X-Client-Application-Version header.
            options.ClientApplicationVersion = "v1.4";
            // The API version becomes a path segment in BuildEndpoint.
            options.ApiVersion = string.IsNullOrWhiteSpace(options.ApiVersion) ? "v1.4" : options.ApiVersion;
            var useRsaSigning = options.AuthMode == AuthMode.Rsa;
            // RSA signing needs the private PEM path and its password, while HMAC needs only the
            // shared secret, so each branch prompts only for its own inputs.
            if (useRsaSigning)
            {
                options.PrivatePemPath = ResolvePrivatePemPath(options.PrivatePemPath);
                options.Password = RequireValue(options.Password, "Password");
            }
            else
            {
                options.ClientApiSecret = RequireValue(options.ClientApiSecret, "ClientApiSecret");
            }

            // The body is built once, and this exact string is signed, verified and sent.
            // Rebuilding it later would produce a new expiration timestamp and invalidate the
            // signature.
            var body = BuildRequestBody(options);

            var signature = useRsaSigning
                ? ComputeRsaSignature(body, options.PrivatePemPath!, options.Password!, options.SignatureEncoding!.Value)
                : ComputeHmac(body, options.ClientApiSecret!, options.SignatureEncoding!.Value);
            // The HMAC path has no local check and is reported as verified. The RSA path reloads
            // the key and verifies the hex signature just produced.
            var signatureVerifiedLocally = !useRsaSigning ||
                                           VerifyRsaSignature(body, signature, options.PrivatePemPath!, options.Password!,
                                               options.SignatureEncoding!.Value);
            // The endpoint path is chosen by type; see BuildEndpoint.
            var endpoint = BuildEndpoint(options.ApiBaseUrl, options.Type!.Value, options.ApiVersion!);

            using var client = CreateHttpClient();
            PrintAsciiTitle();
            Console.WriteLine("""

                              This app creates a signed WebEPS request, sends it to the API, and prints
                              a readable request/response report so humans can verify each moving part.

                              """);
            // The request is assembled from the same body and signature computed above, so header
            // and content stay consistent.
            using var request = BuildSignedRequest(options, endpoint, body, signature);
            PrintConfiguration(options, useRsaSigning, signatureVerifiedLocally, endpoint);
            PrintRequestDetails(useRsaSigning, request, body);
            using var response = await client.SendAsync(request);
            // The body is read as text whatever the status, so error responses are printed too.
            var responseBody = await response.Content.ReadAsStringAsync();
            PrintResponseDetails(response, responseBody);
            // The typed summary is attempted for registration even after a non-success status;
            // deserialization failures are reported, not thrown.
            if (options.Type == WebEpsType.MobileRegistration)
            {
                PrintMobileRegistrationSummary(responseBody);
            }

            return response.IsSuccessStatusCode ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any failure, from a blank prompt, an unreadable file, a bad password or an HTTP
            // error, ends up here as a single red message and exit code 1.
            WriteError($"Error: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Serializes the payload for the chosen type. Both payloads carry RequestExpirationUTC so the
    /// server can reject stale requests.
    /// </summary>
    private static string BuildRequestBody(AppOptions options)
    {
        // Expires twenty minutes after now. The "O" round-trip format on a UTC DateTime yields ISO
        // 8601 text ending in 'Z', formatted with the invariant culture so the locale cannot
        // change it.
        var requestExpirationUtc = DateTime.UtcNow.AddMinutes(20).ToString("O", CultureInfo.InvariantCulture);
        if (options.Type == WebEpsType.MobileRegistration)
        {
            // Reads the public PEM and turns it into the XML form that ClientPublicKeyFormat =
            // "XML" declares below.
            var rsaXml = ConvertPublicPemToRsaXml(options.PublicPemPath!);
            var payload = new MobileRegistrationRequestPayload
            {
                DeviceId = options.DeviceId!,
                StoreNumber = options.StoreNumber!,
                LaneNumber = options.LaneNumber!,
                ClientPublicKeyFormat = "XML",
                ClientPublicKey = rsaXml,
                KeyDurationInDays = "240",
                RequestExpirationUTC = requestExpirationUtc
            };
            // Serialized through the shared context, so the JSON field names and escaping come
            // from JsonContext.
            return JsonSerializer.Serialize(payload, JsonContext.MobileRegistrationRequestPayload);
        }

        var purchasePayload = BuildPurchasePayload(requestExpirationUtc);
        return JsonSerializer.Serialize(purchasePayload, JsonContext.PurchaseRequestPayload);
    }

    /// <summary>
    /// Every field except RequestExpirationUTC is a constant, so two purchase bodies built at
    /// different times differ only in that timestamp.
    /// </summary>
    private static PurchaseRequestPayload BuildPurchasePayload(string requestExpirationUtc)
    {
        return new PurchaseRequestPayload
        {
            Amount = 1.76,
            AuthorizationMode = "Purchase",
            AccountAddressCollectionMode = "Full",
            AccountNickname = "SAM",
            AccountNumberFirstSix = null,
            AccountNumberLastFour = null,
            AccountNumberLength = null,
            AccountNumberReadOnly = false,
            AdditionalFrameHostingURLs = null,
            AllowCardNaming = true,
            CardType = BuildCardType(),
            CredentialOnFile = null,
            CustomerAccount = BuildCustomerAccount(),
            CustomerDefaultAddress = BuildCustomerDefaultAddress(),
            CustomerShippingAddress = BuildCustomerShippingAddress(),
            DisplayMessage = null,
            ExpirationDate = "0225",
            FeeAmount = null,
            FeeType = null,
            FrameHostingURL = null,
            ReturnMethod = "Redirect",
            ReturnURL = "https://www.google.com",
            TimeoutInMinutes = null,
            TokenRetrievalRequired = true,
            Tokens = BuildTokenPlaceholders(),
            UniqueId = null,
            UniqueTransactionIdentifier = null,
            UseDefaultAddressForBilling = false,
            UseShippingAddressForBilling = false,
            ValidateAccountAddress = true,
            ValidateAccountSecurityCode = true,
            RequestExpirationUTC = requestExpirationUtc
        };
    }

    private static CardTypePayload BuildCardType()
    {
        return new CardTypePayload
        {
            Name = "Credit",
            Type = "Visa"
        };
    }

    /// <summary>
    /// The billing address uses unique id 123456, the same one BuildCustomerShippingAddress uses.
    /// </summary>
    private static CustomerAccountPayload BuildCustomerAccount()
    {
        return new CustomerAccountPayload
        {
            BillingAddress = BuildAddress(123456),
            UniqueId = 1234566,
            FullName = "Sample Visa",
            Birthdate = "03291987",
            PhoneNumber = "55555555555"
        };
    }

    private static AddressPayload BuildCustomerDefaultAddress()
    {
        // Differs from the billing and shipping addresses only in its unique id.
        return BuildAddress(343353245);
    }

    private static AddressPayload BuildCustomerShippingAddress()
    {
        return BuildAddress(123456);
    }

    /// <summary>
    /// Returns a new address object on each call, with the same street data and only the unique id
    /// varying.
    /// </summary>
    private static AddressPayload BuildAddress(int uniqueId)
    {
        return new AddressPayload
        {
            AddressLine1 = "100 Sample Street",
            AddressLine2 = null,
            City = "Anytown",
            StateProvince = "CA",
            PostalCode = "90000",
            Country = "US",
            UniqueId = uniqueId
        };
    }

    /// <summary>
    /// Returns a one-element array whose token fields are null, so Tokens serializes as an array
    /// holding one object rather than as an empty array.
    /// </summary>
    private static TokenPlaceholderPayload[] BuildTokenPlaceholders()
    {
        return
        [
            new TokenPlaceholderPayload
            {
                TokenType = null,
                TokenValue = null
            }
        ];
    }

    /// <summary>
    /// Loads the PEM into an RSA instance, exports only the public parameters, and Base64-encodes
    /// the big-endian modulus and exponent into an RSAKeyValue XML string.
    /// </summary>
    private static string ConvertPublicPemToRsaXml(string publicPemPath)
    {
        var publicPem = File.ReadAllText(publicPemPath);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicPem);
        // Passing false keeps any private parts out of the result, even if the PEM holds a private
        // key.
        var parameters = rsa.ExportParameters(includePrivateParameters: false);
        var modulus = Convert.ToBase64String(parameters.Modulus!);
        var exponent = Convert.ToBase64String(parameters.Exponent!);
        // For example, the common exponent 65537 is the bytes 01 00 01, which Base64-encodes to
        // "AQAB"; the modulus of a 2048-bit key is 256 bytes, which gives 344 Base64 characters.
        return $"<RSAKeyValue><Modulus>{modulus}</Modulus><Exponent>{exponent}</Exponent></RSAKeyValue>";
    }

    /// <summary>
    /// Joins the base URL, version and operation path. With version "v1.4" and registration, the
    /// suffix is "/v1.4/EndpointAdministration/RegisterMobileDevice".
    /// </summary>
    private static string BuildEndpoint(string apiBaseUrl, WebEpsType webEpsType, string apiVersion = "v1.4")
    {
        // Trailing slashes are trimmed so the path's leading '/' is the only separator; a base
        // ending in "//" still yields one slash.
        var normalizedBase = apiBaseUrl.TrimEnd('/');
        var path = webEpsType == WebEpsType.MobileRegistration
            ? $"/{apiVersion}/EndpointAdministration/RegisterMobileDevice"
            : $"/{apiVersion}/PaymentTransactionManagement/InitializeSession";
        return normalizedBase + path;
    }

    /// <summary>
    /// Signs the UTF-8 bytes of the body with HMAC-SHA256 and returns them encoded.
    /// </summary>
    private static string ComputeHmac(string content, string secret, SignatureEncoding signatureEncoding)
    {
        var contentBytes = Encoding.UTF8.GetBytes(content);
        // The key comes from ParseSecretKeyBytes, so a hex secret is used as raw bytes and any
        // other secret as its UTF-8 text.
        using var hmac = new HMACSHA256(ParseSecretKeyBytes(secret));
        var signatureBytes = hmac.ComputeHash(contentBytes);
        // HMAC-SHA256 always yields 32 bytes, which become 64 hex characters.
        return EncodeSignatureBytes(signatureBytes, signatureEncoding);
    }

    /// <summary>
    /// Returns an RSA instance holding the decrypted private key. The caller owns it and must
    /// dispose it; on failure it is disposed here before rethrowing.
    /// </summary>
    private static RSA LoadPrivateRsaFromPem(string privatePemPath, string password)
    {
        var privatePem = File.ReadAllText(privatePemPath);
        var rsa = RSA.Create();
        try
        {
            // Accepts only an encrypted PEM; the password decrypts it.
            rsa.ImportFromEncryptedPem(privatePem, password);
            return rsa;
        }
        catch (CryptographicException ex)
        {
            rsa.Dispose();
            // Cryptographic failures, for example a wrong password, are rewrapped with the file
            // path so the top-level message shows which file failed.
            throw new InvalidOperationException(
                $"Failed to decrypt private PEM at '{privatePemPath}'. Verify the file and password.", ex);
        }
    }

    /// <summary>
    /// Signs the UTF-8 body bytes with RSA over SHA-256 and returns the encoded signature.
    /// </summary>
    private static string ComputeRsaSignature(string content, string privatePemPath, string password,
        SignatureEncoding signatureEncoding)
    {
        using var rsa = LoadPrivateRsaFromPem(privatePemPath, password);
        var contentBytes = Encoding.UTF8.GetBytes(content);
        // PKCS#1 v1.5 padding is deterministic, so the same body and key always give the same
        // signature. A 2048-bit key gives 256 bytes, or 512 hex characters.
        var signatureBytes = rsa.SignData(contentBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return EncodeSignatureBytes(signatureBytes, signatureEncoding);
    }

    /// <summary>
    /// Checks the signature through a separate public-key-only RSA instance, which proves that the
    /// encoded text decodes back to a signature matching the body. It returns false on mismatch
    /// rather than throwing.
    /// </summary>
    private static bool VerifyRsaSignature(string content, string signature, string privatePemPath, string password,
        SignatureEncoding signatureEncoding)
    {
        using var privateRsa = LoadPrivateRsaFromPem(privatePemPath, password);
        // Only the public modulus and exponent are copied into the verifying instance.
        var parameters = privateRsa.ExportParameters(includePrivateParameters: false);
        using var publicRsa = RSA.Create();
        publicRsa.ImportParameters(parameters);
        var contentBytes = Encoding.UTF8.GetBytes(content);
        // Decoding first ensures the check covers the same hex text that goes into the X-Signature
        // header.
        var signatureBytes = DecodeSignatureBytes(signature, signatureEncoding);
        return publicRsa.VerifyData(contentBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Hex is the only supported encoding. Convert.ToHexString produces uppercase characters
    /// without separators.
    /// </summary>
    private static string EncodeSignatureBytes(byte[] signatureBytes, SignatureEncoding signatureEncoding)
    {
        return signatureEncoding switch
        {
            SignatureEncoding.Hex => Convert.ToHexString(signatureBytes),
            _ => throw new InvalidOperationException($"Unsupported signature encoding: {signatureEncoding}")
        };
    }

    /// <summary>
    /// Reverses EncodeSignatureBytes. Malformed input, such as an odd length or a non-hex
    /// character, surfaces as an InvalidOperationException naming the encoding.
    /// </summary>
    private static byte[] DecodeSignatureBytes(string signature, SignatureEncoding signatureEncoding)
    {
        try
        {
            return signatureEncoding switch
            {
                SignatureEncoding.Hex => Convert.FromHexString(signature),
                _ => throw new InvalidOperationException($"Unsupported signature encoding: {signatureEncoding}")
            };
        }
        catch (FormatException ex)
        {
            // Only FormatException is rewrapped here; the unsupported-encoding exception above
            // passes through unchanged.
            throw new InvalidOperationException($"Invalid {signatureEncoding} signature format.", ex);
        }
    }

    /// <summary>
    /// Decides how a secret becomes HMAC key bytes. After removing spaces, tabs, CR and LF, a
    /// non-empty, even-length, all-hex string is decoded as hex; anything else is used as UTF-8
    /// text.
    /// </summary>
    private static byte[] ParseSecretKeyBytes(string secret)
    {
        var normalized = secret.Replace(" ", string.Empty).Replace("\t", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        // For example, "ab cd" becomes "abcd": four characters, even and all hex, so the key is
        // the 2 bytes 0xAB 0xCD. "abc" has odd length, so the key is its 3 UTF-8 bytes.
        if (normalized.Length > 0 && normalized.Length % 2 == 0 && IsHexString(normalized))
        {
            return Convert.FromHexString(normalized);
        }

        // The fallback encodes the original secret, whitespace included, not the normalized form.
        return Encoding.UTF8.GetBytes(secret);
    }

    /// <summary>
    /// Returns true only if every character is 0-9, a-f or A-F. An empty string returns true, but
    /// ParseSecretKeyBytes checks the length first.
    /// </summary>
    private static bool IsHexString(string value)
    {
        foreach (var c in value)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The client disposes this handler when RunAsync's using block disposes the client.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        return new HttpClient(new HttpClientHandler());
    }

    /// <summary>
    /// Builds the POST request with the body as JSON content and the signature plus identity values
    /// as custom headers.
    /// </summary>
    private static HttpRequestMessage BuildSignedRequest(AppOptions options, string endpoint, string body,
        string signature)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // TryAddWithoutValidation adds these values without header format checks.
        request.Headers.TryAddWithoutValidation("X-Key", options.ClientApiKey);
        request.Headers.TryAddWithoutValidation("X-Signature", signature);
        request.Headers.TryAddWithoutValidation("X-DeviceId", options.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Client-Application-Name", options.ClientApplicationName);
        request.Headers.TryAddWithoutValidation("X-CompanyNumber", options.CompanyNumber);
        request.Headers.TryAddWithoutValidation("X-StoreNumber", options.StoreNumber);
        request.Headers.TryAddWithoutValidation("X-LaneNumber", options.LaneNumber);
        request.Headers.TryAddWithoutValidation("X-Client-Application-Version", options.ClientApplicationVersion);
        return request;
    }

    /// <summary>
    /// Prints resolved settings. The AuthMode fallback only affects display, since RunAsync has
    /// already resolved it.
    /// </summary>
    private static void PrintConfiguration(AppOptions options, bool useRsaSigning, bool signatureVerifiedLocally,
        string endpoint)
    {
        WriteSection("Configuration");
        WriteKeyValue("ApiBaseUrl", options.ApiBaseUrl!);
        WriteKeyValue("WebEpsType", options.Type?.ToString() ?? string.Empty);
        WriteKeyValue("AuthMode", (options.AuthMode ?? AuthMode.Hmac).ToString());
        WriteKeyValue("SigningAlgorithm", useRsaSigning ? "RSA-SHA256" : "HMAC-SHA256");
        WriteKeyValue("SignatureEncoding", options.SignatureEncoding?.ToString() ?? string.Empty);
        if (useRsaSigning)
        {
            // Verification is shown only for RSA, because the HMAC path has no local check.
            WriteKeyValue("LocalRsaSignatureVerify", signatureVerifiedLocally.ToString());
        }

        WriteKeyValue("Endpoint", endpoint);
    }

    /// <summary>
    /// Prints request headers, then content headers, then the body. Content-Type lives only in the
    /// content headers, so both collections are listed.
    /// </summary>
    private static void PrintRequestDetails(bool useRsaSigning, HttpRequestMessage request, string body)
    {
        // Since ValidateAuthModeForType pairs RSA only with purchase and HMAC only with
        // registration, the signing mode also identifies the flow for this title.
        WriteHeader(useRsaSigning ? "Request: Purchase with RSA Signature" : "Request: Mobile Device Registration");
        WriteSection("Request Headers");
        foreach (var header in request.Headers)
        {
            WriteListItem($"{header.Key}: {string.Join(", ", header.Value)}");
        }

        if (request.Content is not null)
        {
            foreach (var header in request.Content.Headers)
            {
                WriteListItem($"{header.Key}: {string.Join(", ", header.Value)}");
            }
        }

        WriteSection("Request Body");
        Console.WriteLine(body);
        Console.WriteLine();
    }

    /// <summary>
    /// Prints the numeric and named status, colored green for success and red otherwise, followed
    /// by all headers and the raw body.
    /// </summary>
    private static void PrintResponseDetails(HttpResponseMessage response, string responseBody)
    {
        if (response.IsSuccessStatusCode)
        {
            WriteSuccess($"Status Code: {(int)response.StatusCode} {response.StatusCode}");
        }
        else
        {
            WriteError($"Status Code: {(int)response.StatusCode} {response.StatusCode}");
        }

        WriteSection("Response Headers");
        foreach (var header in response.Headers)
        {
            WriteListItem($"{header.Key}: {string.Join(", ", header.Value)}");
        }

        // Content headers such as Content-Type and Content-Length are a separate collection from
        // the response headers and are listed after them.
        foreach (var header in response.Content.Headers)
        {
            WriteListItem($"{header.Key}: {string.Join(", ", header.Value)}");
        }

        WriteSection("Response Body");
        Console.WriteLine(responseBody);
    }

    /// <summary>
    /// Re-reads the registration response as a typed object and prints the server's key details.
    /// Malformed JSON is reported in red instead of aborting the run.
    /// </summary>
    private static void PrintMobileRegistrationSummary(string responseBody)
    {
        try
        {
            var typedResponse = JsonSerializer.Deserialize(responseBody,
                JsonContext.MobileDeviceRegistrationResponse);
            // Deserialize returns null when the body is the JSON literal null.
            if (typedResponse is null)
            {
                WriteWarning("MobileRegistration response deserialization returned null.");
                return;
            }

            WriteSection("MobileRegistration Response (typed)");
            WriteKeyValue("ServerPublicKeyFormat", typedResponse.ServerPublicKeyFormat);
            WriteKeyValue("ServerPublicKey", typedResponse.ServerPublicKey);
            WriteKeyValue("ServerPublicKey length", typedResponse.ServerPublicKey.Length.ToString(CultureInfo.InvariantCulture));
            // The "O" format with the invariant culture prints the expiration as ISO 8601
            // round-trip text.
            WriteKeyValue("KeyExpirationUTC", typedResponse.KeyExpirationUTC.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (JsonException ex)
        {
            WriteError($"Failed to deserialize MobileRegistration response: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes a fixed banner in cyan before the report.
    /// </summary>
    private static void PrintAsciiTitle()
    {
        SetColor(ConsoleColor.Cyan);
        Console.WriteLine();
        Console.WriteLine(" __  __ ____  ____   ____ _     ___ ");
        Console.WriteLine("|  \\/  |  _ \\|  _ \\ / ___| |   |_ _|");
        Console.WriteLine("| |\\/| | | | | |_) | |   | |    | | ");
        Console.WriteLine("| |  | | |_| |  _ <| |___| |___ | | ");
        Console.WriteLine("|_|  |_|____/|_| \\_\\\\____|_____|___|");
        Console.WriteLine("Mobile Device Registration CLI");
        ResetColor();
    }

    private static void WriteSection(string title)
    {
        SetColor(ConsoleColor.Cyan);
        Console.WriteLine();
        Console.WriteLine("✨ " + title);
        ResetColor();
    }

    /// <summary>
    /// Only the prefix and key are colored; the reset before the value prints it in the default
    /// color.
    /// </summary>
    private static void WriteKeyValue(string key, string value)
    {
        SetColor(ConsoleColor.Blue);
        Console.Write("🔹 " + key + ": ");
        ResetColor();
        Console.WriteLine(value);
    }

    private static void WriteListItem(string text)
    {
        SetColor(ConsoleColor.DarkCyan);
        Console.Write("  • ");
        ResetColor();
        Console.WriteLine(text);
    }

    private static void WriteWarning(string message)
    {
        SetColor(ConsoleColor.Yellow);
        Console.WriteLine("⚠️ " + message);
        ResetColor();
    }

    private static void WriteError(string message)
    {
        SetColor(ConsoleColor.Red);
        Console.WriteLine("❌ " + message);
        ResetColor();
    }

    private static void WriteHeader(string message)
    {
        SetColor(ConsoleColor.Magenta);
        Console.WriteLine();
        Console.WriteLine("🚀 " + message);
        ResetColor();
    }

    private static void WriteSuccess(string message)
    {
        SetColor(ConsoleColor.Green);
        Console.WriteLine("✅ " + message);
        ResetColor();
    }

    /// <summary>
    /// Color changes apply only to an interactive console; when output is redirected, this and
    /// ResetColor do nothing.
    /// </summary>
    private static void SetColor(ConsoleColor color)
    {
        if (!Console.IsOutputRedirected)
        {
            Console.ForegroundColor = color;
        }
    }

    private static void ResetColor()
    {
        if (!Console.IsOutputRedirected)
        {
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Returns a provided value untouched, including surrounding spaces. Otherwise it prompts once,
    /// trims the answer (for example "  13 " becomes "13"), and throws if the answer is blank.
    /// </summary>
    private string RequireValue(string? value, string key)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        Console.Write($"Enter {key}: ");
        var input = Console.ReadLine();
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new InvalidOperationException($"{key} is required.");
        }

        return input.Trim();
    }

    /// <summary>
    /// Returns the parsed argument if one was given; otherwise it keeps prompting until the input
    /// parses case-insensitively as a WebEpsType.
    /// </summary>
    private WebEpsType ResolveWebEpsType(WebEpsType? provided)
    {
        if (provided.HasValue)
        {
            return provided.Value;
        }

        while (true)
        {
            Console.Write("Enter WebEpsType (MobileRegistration or Purchase): ");
            var input = Console.ReadLine();
            if (Enum.TryParse<WebEpsType>(input, ignoreCase: true, out var parsed))
            {
                return parsed;
            }

            Console.WriteLine("Invalid WebEpsType. Allowed values: MobileRegistration, Purchase.");
        }
    }

    private static AuthMode ResolveAuthMode(WebEpsType type, AuthMode? provided)
    {
        if (provided.HasValue)
        {
            return provided.Value;
        }

        // With no explicit mode, purchase defaults to RSA and registration to HMAC, which are the
        // only combinations ValidateAuthModeForType allows.
        return type == WebEpsType.Purchase ? AuthMode.Rsa : AuthMode.Hmac;
    }

    /// <summary>
    /// Allows only registration with HMAC and purchase with RSA; either other pairing throws with a
    /// hint about the mode to use.
    /// </summary>
    private static void ValidateAuthModeForType(WebEpsType type, AuthMode authMode)
    {
        if (type == WebEpsType.Purchase && authMode == AuthMode.Hmac)
        {
            throw new InvalidOperationException(
                "Purchase flow does not support HMAC authentication. Use --AuthMode Rsa.");
        }

        if (type == WebEpsType.MobileRegistration && authMode == AuthMode.Rsa)
        {
            throw new InvalidOperationException(
                "MobileRegistration flow supports only HMAC authentication. Use --AuthMode Hmac.");
        }
    }

    /// <summary>
    /// With only Hex supported, a missing value defaults to Hex.
    /// </summary>
    private static SignatureEncoding ResolveSignatureEncoding(SignatureEncoding? provided)
    {
        return provided ?? SignatureEncoding.Hex;
    }

    /// <summary>
    /// Loops until it has an existing file and returns its absolute path. A blank value or a
    /// missing file prompts again.
    /// </summary>
    private string ResolvePublicPemPath(string? providedPath)
    {
        var candidate = providedPath;
        while (true)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                Console.Write("Enter PublicPEMPath: ");
                candidate = Console.ReadLine();
            }

            if (string.IsNullOrWhiteSpace(candidate))
            {
                Console.WriteLine("PublicPEMPath is required.");
                candidate = null;
                continue;
            }

            // Relative paths resolve against the current directory, so "keys/a.pem" becomes that
            // file under the working directory.
            var fullPath = Path.GetFullPath(candidate.Trim(), Directory.GetCurrentDirectory());
            if (File.Exists(fullPath))
            {
                return fullPath;
            }

            Console.WriteLine($"File not found: {fullPath}");
            candidate = null;
        }
    }

    /// <summary>
    /// Same loop as ResolvePublicPemPath for the private key, with its own prompt and message.
    /// </summary>
    private string ResolvePrivatePemPath(string? providedPath)
    {
        var candidate = providedPath;
        while (true)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                Console.Write("Enter PrivatePEMPath: ");
                candidate = Console.ReadLine();
            }

            if (string.IsNullOrWhiteSpace(candidate))
            {
                Console.WriteLine("PrivatePEMPath is required when RSA signing is used.");
                candidate = null;
                continue;
            }

            var fullPath = Path.GetFullPath(candidate.Trim(), Directory.GetCurrentDirectory());
            if (File.Exists(fullPath))
            {
                return fullPath;
            }

            Console.WriteLine($"File not found: {fullPath}");
            candidate = null;
        }
    }

    /// <summary>
    /// Reads "--name value" pairs into options. Names are matched case-insensitively after
    /// stripping leading dashes, and a later occurrence of a name overwrites an earlier one.
    /// </summary>
    private AppOptions ParseArguments(string[] args)
    {
        var options = new AppOptions();
        for (var index = 0; index < args.Length; index++)
        {
            var current = args[index];
            // Bare values that do not follow a recognized option are skipped.
            if (!current.StartsWith("-", StringComparison.Ordinal))
            {
                continue;
            }

            var next = index + 1 < args.Length ? args[index + 1] : null;
            // An option with no following value, or followed by another dash-prefixed token, is
            // ignored and its value stays unset. For example, "--DeviceId -5" leaves DeviceId
            // null, so it is prompted later.
            if (next is null || next.StartsWith("-", StringComparison.Ordinal))
            {
                continue;
            }

            // "-deviceid", "--DeviceId" and "---DEVICEID" all normalize to "deviceid".
            var key = current.TrimStart('-').ToLowerInvariant();
            // Unknown names do not advance the index. Their value is then visited on its own and
            // skipped, because it has no leading dash.
            switch (key)
            {
                case "authmode":
                    if (Enum.TryParse<AuthMode>(next, ignoreCase: true, out var authMode))
                    {
                        options.AuthMode = authMode;
                    }

                    // The value is consumed even when it does not parse, leaving AuthMode unset so
                    // ResolveAuthMode picks the default for the type.
                    index++;
                    break;
                case "signatureencoding":
                    // Any value other than "hex", in any case, throws immediately.
                    if (!string.Equals(next, "hex", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "SignatureEncoding Base64 is no longer supported. Use --SignatureEncoding Hex.");
                    }

                    options.SignatureEncoding = SignatureEncoding.Hex;
                    index++;
                    break;
                case "apibaseurl":
                    options.ApiBaseUrl = next;
                    index++;
                    break;
                // "baseurl" sets the same field as "apibaseurl".
                case "baseurl":
                    options.ApiBaseUrl = next;
                    index++;
                    break;
                case "apiversion":
                    options.ApiVersion = next;
                    index++;
                    break;
                // "ver" sets the same field as "apiversion".
                case "ver":
                    options.ApiVersion = next;
                    index++;
                    break;
                case "publicpempath":
                    options.PublicPemPath = next;
                    index++;
                    break;
                case "privatepempath":
                    options.PrivatePemPath = next;
                    index++;
                    break;
                case "password":
                    options.Password = next;
                    index++;
                    break;
                case "webepstype":
                    // An unparsable type is consumed and left unset, so ResolveWebEpsType prompts
                    // for it.
                    if (Enum.TryParse<WebEpsType>(next, ignoreCase: true, out var webEpsType))
                    {
                        options.Type = webEpsType;
                    }

                    index++;
                    break;
                case "clientapikey":
                    options.ClientApiKey = next;
                    index++;
                    break;
                case "clientapisecret":
                    options.ClientApiSecret = next;
                    index++;
                    break;
                case "deviceid":
                    options.DeviceId = next;
                    index++;
                    break;
                case "companynumber":
                    options.CompanyNumber = next;
                    index++;
                    break;
                case "storenumber":
                    options.StoreNumber = next;
                    index++;
                    break;
                case "lanenumber":
                    options.LaneNumber = next;
                    index++;
                    break;
                case "clientapplicationname":
                    options.ClientApplicationName = next;
                    index++;
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Matches whole arguments only, ignoring case, so "--HELP" counts but "--help=1" does not.
    /// </summary>
    private bool HasFlag(string flag)
    {
        return _args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prints usage text and one full command line for the registration flow.
    /// </summary>
    private static void PrintHelp()
    {
        SetColor(ConsoleColor.Magenta);
        Console.WriteLine("MobileDeviceRegistrationCli");
        ResetColor();
        Console.WriteLine("MobileDeviceRegistrationCli uses WebEPS v1.4 Api to send signed requests for MobileRegistration and Purchase.");
        Console.WriteLine();
        WriteSection("Parameters");
        Console.WriteLine("  --WebEpsType            MobileRegistration or Purchase (prompted if missing)");
        Console.WriteLine("  --AuthMode              MobileRegistration supports Hmac only; Purchase supports Rsa only");
        Console.WriteLine("  --SignatureEncoding     Hex only. Base64 is not supported");
        Console.WriteLine("  --ApiBaseUrl            Default: https://webeps-lab.example/WebEPS (alias: --BaseUrl)");
        Console.WriteLine("  --ApiVersion            Default: v1.4 (alias: --ver)");
        Console.WriteLine("  --PublicPEMPath         Required for MobileRegistration, optional for Purchase");
        Console.WriteLine("  --PrivatePEMPath        Required for Purchase (Rsa signing)");
        Console.WriteLine("  --Password              Required for Purchase (Rsa signing)");
        Console.WriteLine("  --ClientApiKey          Required");
        Console.WriteLine("  --ClientApiSecret       Required for MobileRegistration (Hmac signing)");
        Console.WriteLine("  --DeviceId              Required");
        Console.WriteLine("  --CompanyNumber         Required");
        Console.WriteLine("  --StoreNumber           Required");
        Console.WriteLine("  --LaneNumber            Required");
        Console.WriteLine("  --ClientApplicationName Required");
        Console.WriteLine();
        WriteSection("Example");
        Console.WriteLine("  dotnet run --project 001_part/src -- --WebEpsType MobileRegistration --AuthMode Hmac --ApiBaseUrl https://YOUR-HOST/WebEPS --PublicPEMPath keys/YOUR_DEVICE.Public.pem --ClientApiKey YOUR_API_KEY --ClientApiSecret YOUR_API_SECRET --DeviceId YOUR_DEVICE_ID --CompanyNumber 949 --StoreNumber 13 --LaneNumber 1 --ClientApplicationName CSharp-TestApp");
    }
}
