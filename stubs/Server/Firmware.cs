// Stand-in for the backend's firmware API (GarlaVia.ApiService, as FinderApiService:EndPoint):
// `GET _api/firmware/<tag>/<serial number or handle>?version=` answers {firmwareVersion, downloadUrl}
// from firmware.json, whose entries each give a device tag, the devices (handles or serial numbers)
// the firmware is for, its version and its file in firmware/; a device no entry names gets 404. The
// download address, `_api/firmware/files/<file>` on this server, serves that file.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

static class Firmware
{
    public static void MapFirmware(this WebApplication app)
    {
        var folder = Path.Combine(app.Environment.ContentRootPath, "firmware");
        var firmware = JsonSerializer.Deserialize<List<FirmwareFile>>(
            File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "firmware.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });

        app.MapGet("/_api/firmware/{tag}/{device}", (HttpRequest req, string tag, string device) =>
        {
            var entry = firmware.FirstOrDefault(x => string.Equals(x.Tag, tag, StringComparison.OrdinalIgnoreCase)
                && x.Devices.Contains(device, StringComparer.OrdinalIgnoreCase));
            if (entry == null)
            {
                return Results.NotFound();
            }

            return Results.Json(new { firmwareVersion = entry.Version, downloadUrl = $"{req.Scheme}://{req.Host}/_api/firmware/files/{Uri.EscapeDataString(entry.File)}" });
        });

        app.MapGet("/_api/firmware/files/{file}", (string file) =>
        {
            var entry = firmware.FirstOrDefault(x => x.File == file);
            return entry == null ? Results.NotFound() : Results.File(Path.Combine(folder, entry.File), "application/octet-stream");
        });
    }
}

class FirmwareFile
{
    public string Tag { get; set; }
    public string[] Devices { get; set; }
    public int Version { get; set; }
    public string File { get; set; }
}
