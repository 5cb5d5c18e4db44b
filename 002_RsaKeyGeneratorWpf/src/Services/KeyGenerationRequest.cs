/*
 * Immutable record that carries one key-generation run's settings to the generation service.
 */
namespace RsaKeyGeneratorWpf.Services;

public sealed record KeyGenerationRequest(
    int KeySize,
    string OutputPrefix,
    string OutputDirectory,
    string? KeySecret,
    string EncryptionStrength,
    int PasswordBasedKeyDerivation);
