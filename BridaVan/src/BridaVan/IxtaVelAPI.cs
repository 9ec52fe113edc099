/*
 * Fetches device and firmware release lists as JSON from a web service and gives each release a
 * local file path in a per-device folder under the temporary directory. Stable, beta and private
 * lookups all take a device ID; for beta and private releases the version is cut to its numeric
 * x.y.z part and a label is added. The constructor creates the updates folder, GetFirmwareFilePath
 * rejects file names that would land outside the device's folder, and Download writes that path
 * only when the file is missing or empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using NLog;
using Cyreza.EllaNor;

namespace BridaVan;

public class IxtaVelAPI
{
    private static string ixtavelApiBase = "https://api.firmware-service.example";
    private static string ixtavelApiDevices = $"{ixtavelApiBase}/devices";
    /// <summary>
    /// Path.GetTempPath ends with a separator, so this becomes the temp folder followed by
    /// BridaVan\Updates.
    /// </summary>
    public static string FirmwareUpdatesPath = $@"{Path.GetTempPath()}BridaVan\Updates";
    private HttpClient httpClient = new HttpClient();
    private Logger _logger = LogManager.GetCurrentClassLogger();

    public IxtaVelAPI()
    {
        if (!Directory.Exists(FirmwareUpdatesPath))
        {
            Directory.CreateDirectory(FirmwareUpdatesPath);
        }
    }

    /// <summary>
    /// Only HTTP errors are caught, and they give an empty list; a JSON error propagates, and a
    /// body of null deserializes to a null list.
    /// </summary>
    public async Task<List<IxtaVelDevice>> GetDevices()
    {
        List<IxtaVelDevice> ixtaVelDevices = new List<IxtaVelDevice>();
        try
        {
            HttpResponseMessage response = await httpClient.GetAsync($"{ixtavelApiDevices}.json");
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            ixtaVelDevices = JsonSerializer.Deserialize<List<IxtaVelDevice>>(json);
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex, "Message :{0} ", ex.Message);
        }
        return ixtaVelDevices;
    }

    /// <summary>
    /// True when at least one stable release exists; any exception from GetStableUpdates, such as a
    /// failed status, reaches the caller.
    /// </summary>
    public async Task<bool> HasUpdates(ushort id)
    {
        List<IxtaVelFirmware> stableUpdates = await GetStableUpdates(id);
        return stableUpdates != null && stableUpdates.Count > 0;
    }

    public async Task<List<IxtaVelFirmware>> GetStableUpdates(ushort id)
    {
        HttpResponseMessage response = await httpClient.GetAsync($"{ixtavelApiDevices}/{id}");
        _logger.Debug($"Received resposne with status code: {response.StatusCode}");
        response.EnsureSuccessStatusCode();
        List<IxtaVelFirmware> ixtaVelUpdates;
        string json = await response.Content.ReadAsStringAsync();
        _logger.Debug($"Response content: {json} for device ID: {id}");
        
        // A literal null body means no releases and becomes an empty list rather than the
        // deserializer's null.
        if (json == "null") {
            return new List<IxtaVelFirmware>();
        }
        try
        {
            ixtaVelUpdates = JsonSerializer.Deserialize<List<IxtaVelFirmware>>(json);
            _logger.Debug($"Deserialization successful for device ID: {id}. Found {ixtaVelUpdates.Count} updates.");
        }
        catch (JsonException ex)
        {
            _logger.Debug($"Deserialization failed for device ID: {id}. Exception: {ex.Message}");
            throw;
        }
        // Paths are computed while iterating, so one bad file name in any URL makes the whole call
        // throw InvalidDataException.
        foreach (IxtaVelFirmware ixtaVelFirmware in ixtaVelUpdates)
        {
            ixtaVelFirmware.FirmwareFilePath = GetFirmwareFilePath(id, ixtaVelFirmware.URL);
            _logger.Debug($"Update URL: {ixtaVelFirmware.URL}, Local Path: {ixtaVelFirmware.FirmwareFilePath} for device ID: {id}");
        }
          _logger.Debug($"Completed update check for device ID: {id}. Total updates found: {ixtaVelUpdates?.Count}");
          return ixtaVelUpdates;
    }

    public async Task<List<IxtaVelFirmware>> GetBetaUpdates(ushort id)
    {
        HttpResponseMessage response = await httpClient.GetAsync($"{ixtavelApiDevices}/{id}/beta");
        response.EnsureSuccessStatusCode();
        List<IxtaVelFirmware> ixtaVelUpdates;
        string json = await response.Content.ReadAsStringAsync();
        if (json == "null") {
            return new List<IxtaVelFirmware>();
        }
        ixtaVelUpdates = JsonSerializer.Deserialize<List<IxtaVelFirmware>>(json);
        foreach (IxtaVelFirmware ixtaVelFirmware in ixtaVelUpdates)
        {
            ixtaVelFirmware.FirmwareFilePath = GetFirmwareFilePath(id, ixtaVelFirmware.URL);
            // For example, a version of 1.4.2-b3 becomes Version24's text for 1.4.2 followed by "
            // - Beta".
            ixtaVelFirmware.Version = GetBaseFirmwareVersion(ixtaVelFirmware.Version) + " - Beta";
        }
        return ixtaVelUpdates;
    }

    /// <summary>
    /// The key selects a set of private releases that may cover several devices; only entries whose
    /// Device.Id equals id are kept, so a key with none for this device yields an empty list.
    /// </summary>
    public async Task<List<IxtaVelFirmware>> GetPrivateUpdates(string key, ushort id)
    {
        List<IxtaVelFirmware> ixtaVelUpdates = new List<IxtaVelFirmware>();
        HttpResponseMessage response = await httpClient.GetAsync(ixtavelApiBase + "/private/" + key);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        if (json == "null") {
            return new List<IxtaVelFirmware>();
        }
        foreach (IxtaVelFirmware ixtaVelFirmware in JsonSerializer.Deserialize<List<IxtaVelFirmware>>(json))
        {
            if (ixtaVelFirmware.Device.Id == id)
            {
                ixtaVelFirmware.FirmwareFilePath = GetFirmwareFilePath(id, ixtaVelFirmware.URL);
                ixtaVelFirmware.Version = GetBaseFirmwareVersion(ixtaVelFirmware.Version) + " - Private";
                ixtaVelUpdates.Add(ixtaVelFirmware);
            }
        }
        return ixtaVelUpdates;
    }

    /// <summary>
    /// Uses the URL's last path segment as the file name inside the updates folder's id subfolder:
    /// id 4352 and a URL ending in fw.bin give .../4352/fw.bin. A segment of .. resolves to the
    /// updates folder itself, whose parent is not the device folder, so InvalidDataException is
    /// thrown. The folder comparison ignores case.
    /// </summary>
    private string GetFirmwareFilePath(ushort id, string url)
    {
        string lastSegment = url.Split('/').Last();
        string filePath = $"{FirmwareUpdatesPath}/{id}/{lastSegment}";
        string deviceDirectory = Path.GetFullPath(Path.Combine(FirmwareUpdatesPath, id.ToString()));
        string fullPath = Path.GetFullPath(filePath);
        if (!string.Equals(Path.GetDirectoryName(fullPath), deviceDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Invalid firmware file name in URL: {url}");
        }
        return filePath;
    }

    private string GetBaseFirmwareVersion(string version)
    {
        // Takes the first run of three dot-separated numbers, so v2.1.0-rc yields 2.1.0, which is
        // passed to Version24.
        string pattern = "(\\d+\\.\\d+\\.\\d+)";
        return new Version24(System.Text.RegularExpressions.Regex.Match(version, pattern).Groups[1].Value).ToString();
    }

    /// <summary>
    /// Skips the network when the file already exists with content, while a zero-length file is
    /// fetched again. The HttpClient GET only checks the status; WebClient then downloads the same
    /// URL into FirmwareFilePath.
    /// </summary>
    public async Task Download(IxtaVelFirmware ixtaVelFirmware, ushort deviceId)
    {
        // This is the same id folder GetFirmwareFilePath builds, so the target directory exists
        // before the file is written.
        string directoryName =  FirmwareUpdatesPath + $"\\{deviceId}";
        FileInfo fileInfo = new FileInfo(ixtaVelFirmware.FirmwareFilePath);
        if (!Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        if (!fileInfo.Exists || fileInfo.Length < 1L)
        {
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                HttpResponseMessage response = await this.httpClient.GetAsync(ixtaVelFirmware.URL);
                response.EnsureSuccessStatusCode();
                await client.DownloadFileTaskAsync(new Uri(ixtaVelFirmware.URL), ixtaVelFirmware.FirmwareFilePath);
            }
        }
    }
}
