/*
 * Plain data types hold settings and the JSON bodies of a device-registration exchange and a
 * purchase request, shaped for System.Text.Json. The purchase request nests card type, customer
 * account and address objects, and the customer account nests its own billing address. Most
 * request strings default to empty and nested objects to fresh instances, so a new payload
 * serializes with blank members rather than nulls. The exception is the purchase fields left
 * without initializers, which stay null.
 */
using System;
using System.Text.Json.Serialization;

/// <summary>
/// Every setting is nullable, so an unset value stays distinct from a default. For AuthMode this
/// matters because its first member, Hmac, is also the enum's zero value.
/// </summary>
internal sealed class AppOptions
{
    public string? ApiBaseUrl { get; set; }
    public string? ApiVersion { get; set; }
    public AuthMode? AuthMode { get; set; }
    public SignatureEncoding? SignatureEncoding { get; set; }
    public string? PublicPemPath { get; set; }
    public string? Password { get; set; }
    public WebEpsType? Type { get; set; }
    public string? ClientApiKey { get; set; }
    public string? ClientApiSecret { get; set; }
    public string? DeviceId { get; set; }
    public string? CompanyNumber { get; set; }
    public string? StoreNumber { get; set; }
    public string? LaneNumber { get; set; }
    public string? ClientApplicationName { get; set; }
    public string? ClientApplicationVersion { get; set; }
    public string? PrivatePemPath { get; set; }
}

/// <summary>
/// Explicit JSON names fix the wire keys to these exact spellings, whatever naming policy the
/// serializer options apply. KeyExpirationUTC is a non-nullable DateTimeOffset, so an absent key
/// leaves it at its default value rather than null.
/// </summary>
internal sealed class MobileDeviceRegistrationResponse
{
    [JsonPropertyName("KeyExpirationUTC")]
    public DateTimeOffset KeyExpirationUTC { get; set; }

    [JsonPropertyName("ServerPublicKeyFormat")]
    public string ServerPublicKeyFormat { get; set; } = string.Empty;

    [JsonPropertyName("ServerPublicKey")]
    public string ServerPublicKey { get; set; } = string.Empty;
}

/// <summary>
/// Carries no JSON attributes, so its keys follow the property names under whatever naming policy
/// the serializer uses. KeyDurationInDays and RequestExpirationUTC are strings, so their format is
/// set by whoever fills them.
/// </summary>
internal sealed class MobileRegistrationRequestPayload
{
    public string DeviceId { get; set; } = string.Empty;

    public string StoreNumber { get; set; } = string.Empty;

    public string LaneNumber { get; set; } = string.Empty;

    public string ClientPublicKeyFormat { get; set; } = string.Empty;

    public string ClientPublicKey { get; set; } = string.Empty;

    public string KeyDurationInDays { get; set; } = string.Empty;

    public string RequestExpirationUTC { get; set; } = string.Empty;
}

internal sealed class PurchaseRequestPayload
{
    /// <summary>
    /// A double, so it is written as a JSON number, while FeeAmount below is a string.
    /// </summary>
    public double Amount { get; set; }

    /// <summary>
    /// This and the other string fields up to UniqueTransactionIdentifier have no initializer and
    /// start as null, unlike the empty-string fields further down.
    /// </summary>
    public string AccountNumberFirstSix { get; set; }

    public string AccountNumberLastFour { get; set; }

    public string AccountNumberLength { get; set; }

    public bool AccountNumberReadOnly { get; set; }

    public string AdditionalFrameHostingURLs { get; set; }

    public bool AllowCardNaming { get; set; }

    public string CredentialOnFile { get; set; }

    public string DisplayMessage { get; set; }

    public string FeeAmount { get; set; }

    public string FeeType { get; set; }

    public string FrameHostingURL { get; set; }

    public string TimeoutInMinutes { get; set; }

    public bool TokenRetrievalRequired { get; set; }

    public string UniqueId { get; set; }

    public string UniqueTransactionIdentifier { get; set; }

    public bool UseDefaultAddressForBilling { get; set; }

    public bool UseShippingAddressForBilling { get; set; }

    public bool ValidateAccountAddress { get; set; }

    public bool ValidateAccountSecurityCode { get; set; }

    public string AuthorizationMode { get; set; } = string.Empty;

    public string AccountAddressCollectionMode { get; set; } = string.Empty;

    public string AccountNickname { get; set; } = string.Empty;

    /// <summary>
    /// Nested payloads start as new instances, so a fresh request serializes them as objects with
    /// blank fields rather than as null.
    /// </summary>
    public CardTypePayload CardType { get; set; } = new();

    public CustomerAccountPayload CustomerAccount { get; set; } = new();
    public AddressPayload CustomerDefaultAddress { get; set; } = new();
    public AddressPayload CustomerShippingAddress { get; set; } = new();

    public string ExpirationDate { get; set; } = string.Empty;

    public string ReturnMethod { get; set; } = string.Empty;

    public string ReturnURL { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, giving an empty JSON list instead of null.
    /// </summary>
    public TokenPlaceholderPayload[] Tokens { get; set; } = Array.Empty<TokenPlaceholderPayload>();

    public string RequestExpirationUTC { get; set; } = string.Empty;
}

internal sealed class TokenPlaceholderPayload
{
    public string? TokenType { get; set; }
    public string? TokenValue { get; set; }
}

internal enum AuthMode
{
    Hmac,
    Rsa
}

internal enum SignatureEncoding
{
    /// <summary>
    /// Hex is the only member.
    /// </summary>
    Hex
}

internal enum WebEpsType
{
    MobileRegistration,
    Purchase
}

internal sealed class CardTypePayload
{
    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;
}

internal sealed class CustomerAccountPayload
{
    public AddressPayload BillingAddress { get; set; } = new();

    /// <summary>
    /// An int here, whereas the purchase request's UniqueId is a string.
    /// </summary>
    public int UniqueId { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string Birthdate { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;
}

internal sealed class AddressPayload
{
    public string AddressLine1 { get; set; } = string.Empty;

    /// <summary>
    /// The only nullable address field; the others default to empty strings and UniqueId to zero.
    /// </summary>
    public string? AddressLine2 { get; set; }

    public string City { get; set; } = string.Empty;

    public string StateProvince { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;

    public int UniqueId { get; set; }
}
