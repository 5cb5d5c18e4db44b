using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(MobileRegistrationRequestPayload))]
[JsonSerializable(typeof(PurchaseRequestPayload))]
[JsonSerializable(typeof(MobileDeviceRegistrationResponse))]
internal partial class MobileDeviceRegistrationJsonContext : JsonSerializerContext
{
}
