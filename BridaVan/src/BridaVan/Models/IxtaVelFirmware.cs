using System.Text.Json.Serialization;

namespace BridaVan;

/// <summary>
/// A firmware release as the firmware service lists it. FirmwareFilePath is not sent by the
/// service: IxtaVelAPI sets it to where the file is downloaded, and a local file chosen by the user
/// replaces it.
/// </summary>
public class IxtaVelFirmware
{
    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("url")]
    public string URL { get; set; }

    [JsonPropertyName("device")]
    public IxtaVelDevice Device { get; set; }

    [JsonIgnore]
    public string FirmwareFilePath { get; set; }
}
