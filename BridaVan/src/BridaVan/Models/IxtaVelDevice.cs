using System.Text.Json.Serialization;

namespace BridaVan;

/// <summary>
/// A device as the firmware service names it. Id is the device ID's hex digits read as a decimal
/// number (ID 0x1100 is 1100), as the updater asks the service for it.
/// </summary>
public class IxtaVelDevice
{
    [JsonPropertyName("id")]
    public ushort Id { get; set; }
}
