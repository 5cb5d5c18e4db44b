/*
 * Generates an RSA key pair from a request and saves it in a resolved output directory. Generate
 * first validates the request. It then exports the key two ways: as raw parameters for the
 * hand-built XML strings, and as DER blobs that ConvertToPem base64-wraps between BEGIN and END
 * lines. Whether the passphrase is blank decides three things together: the private DER format and
 * label, whether the private XML file is written, and which paths are returned, so these three
 * checks must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RsaKeyGeneratorWpf.Services;

/// <summary>
/// Builds one RSA key pair and writes it as four UTF-8 files: private and public, each in PEM and
/// XML. With a passphrase the private key is written only as encrypted PEM, as XML has no
/// encrypted form.
/// </summary>
public sealed class RsaKeyGenerationService
{
    public IReadOnlyList<string> Generate(KeyGenerationRequest request)
    {
        ValidateRequest(request);

        // Relative directories resolve against the process working directory. For example, "keys"
        // under C:\work becomes C:\work\keys. CreateDirectory does nothing if the directory
        // already exists.
        var outputDirectory = Path.GetFullPath(request.OutputDirectory, Environment.CurrentDirectory);
        Directory.CreateDirectory(outputDirectory);

        using var rsa = RSA.Create(request.KeySize);

        // Exporting with true includes D, P, Q and the CRT values. The public export holds only
        // Modulus and Exponent.
        var privateKey = rsa.ExportParameters(true);
        var publicKey = rsa.ExportParameters(false);

        var privateXml = BuildPrivateXml(privateKey);
        var publicXml = BuildPublicXml(publicKey);

        byte[] privateKeyBytes;
        string privateLabel;

        if (string.IsNullOrWhiteSpace(request.KeySecret))
        {
            privateKeyBytes = rsa.ExportRSAPrivateKey();
            privateLabel = "RSA PRIVATE KEY";
        }
        else
        {
            // Any strength other than "256" selects AES-128, which after validation can only mean
            // "128". The iteration count is passed straight through as the PBKDF2 count.
            var pbeParameters = new PbeParameters(
                request.EncryptionStrength == "256"
                    ? PbeEncryptionAlgorithm.Aes256Cbc
                    : PbeEncryptionAlgorithm.Aes128Cbc,
                HashAlgorithmName.SHA256,
                request.PasswordBasedKeyDerivation);

            // This produces PKCS#8 EncryptedPrivateKeyInfo, so the PEM label differs from the
            // unencrypted PKCS#1 form above.
            privateKeyBytes = rsa.ExportEncryptedPkcs8PrivateKey(request.KeySecret.AsSpan(), pbeParameters);
            privateLabel = "ENCRYPTED PRIVATE KEY";
        }

        // SubjectPublicKeyInfo DER matches the generic "PUBLIC KEY" label used below.
        var publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();

        var privatePem = ConvertToPem(privateLabel, privateKeyBytes);
        var publicPem = ConvertToPem("PUBLIC KEY", publicKeyBytes);

        // File.WriteAllText overwrites any existing files with these names.
        var privatePemPath = Path.Combine(outputDirectory, request.OutputPrefix + ".Private.pem");
        var privateXmlPath = Path.Combine(outputDirectory, request.OutputPrefix + ".Private.xml");
        var publicPemPath = Path.Combine(outputDirectory, request.OutputPrefix + ".Public.pem");
        var publicXmlPath = Path.Combine(outputDirectory, request.OutputPrefix + ".Public.xml");

        // Passing false suppresses the byte-order mark, so the files start directly with the BEGIN
        // line or the XML root.
        var utf8NoBom = new UTF8Encoding(false);
        File.WriteAllText(privatePemPath, privatePem, utf8NoBom);
        if (string.IsNullOrWhiteSpace(request.KeySecret))
        {
            File.WriteAllText(privateXmlPath, privateXml, utf8NoBom);
        }

        File.WriteAllText(publicPemPath, publicPem, utf8NoBom);
        File.WriteAllText(publicXmlPath, publicXml, utf8NoBom);

        // The returned paths follow the write order, leaving out the private XML file when a
        // passphrase was used.
        return string.IsNullOrWhiteSpace(request.KeySecret)
            ? [privatePemPath, privateXmlPath, publicPemPath, publicXmlPath]
            : [privatePemPath, publicPemPath, publicXmlPath];
    }

    private static void ValidateRequest(KeyGenerationRequest request)
    {
        // Bounds are inclusive: 2048 and 16384 pass, while 2047 throws.
        if (request.KeySize is < 2048 or > 16384)
        {
            throw new ArgumentOutOfRangeException(nameof(request.KeySize), "Key size must be between 2048 and 16384.");
        }

        if (string.IsNullOrWhiteSpace(request.OutputPrefix))
        {
            throw new ArgumentException("Output prefix is required.", nameof(request.OutputPrefix));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request.OutputDirectory));
        }

        if (request.EncryptionStrength is not ("128" or "256"))
        {
            throw new ArgumentException("Encryption strength must be 128 or 256.", nameof(request.EncryptionStrength));
        }

        // Bounds are inclusive, so exactly 1000 iterations is accepted.
        if (request.PasswordBasedKeyDerivation is < 1000 or > 5000000)
        {
            throw new ArgumentOutOfRangeException(nameof(request.PasswordBasedKeyDerivation), "PBKDF2 iterations must be between 1000 and 5000000.");
        }
    }

    private static string BuildPrivateXml(RSAParameters key)
    {
        return
            $"<RSAKeyValue><Modulus>{ToBase64(key.Modulus)}</Modulus><Exponent>{ToBase64(key.Exponent)}</Exponent><P>{ToBase64(key.P)}</P><Q>{ToBase64(key.Q)}</Q><DP>{ToBase64(key.DP)}</DP><DQ>{ToBase64(key.DQ)}</DQ><InverseQ>{ToBase64(key.InverseQ)}</InverseQ><D>{ToBase64(key.D)}</D></RSAKeyValue>";
    }

    private static string BuildPublicXml(RSAParameters key)
    {
        return $"<RSAKeyValue><Modulus>{ToBase64(key.Modulus)}</Modulus><Exponent>{ToBase64(key.Exponent)}</Exponent></RSAKeyValue>";
    }

    /// <summary>
    /// Missing or empty key components become empty XML elements rather than throwing.
    /// </summary>
    private static string ToBase64(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        return Convert.ToBase64String(bytes);
    }

    private static string ConvertToPem(string label, byte[] bytes)
    {
        // An empty blob would yield a PEM with no body, so it is rejected.
        if (bytes.Length == 0)
        {
            throw new InvalidOperationException("Cannot create PEM content from empty data.");
        }

        var base64 = Convert.ToBase64String(bytes);
        var builder = new StringBuilder();

        builder.AppendLine($"-----BEGIN {label}-----");

        // This splits the base64 into 64-character lines. For example, a 1,700-character string
        // gives 26 full lines plus a final line of 36 characters.
        for (var index = 0; index < base64.Length; index += 64)
        {
            var length = Math.Min(64, base64.Length - index);
            builder.AppendLine(base64.Substring(index, length));
        }

        builder.AppendLine($"-----END {label}-----");

        return builder.ToString();
    }
}
