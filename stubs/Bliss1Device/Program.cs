// Stand-in for the web form a newly-flashed Bliss1 thermostat serves on its own Wi-Fi network. Plain: its
// file (setting File, e.g. `-- --File /tmp/thermostat.json`) holds what it shows and keeps what it is sent:
//   { "serialNumber": "100234", "form": { "SSI": "Home", "PWD": "..", "HOST": "..", "PORT": ".." } }
// GET /             the page, showing "Thermostat S/N: <serialNumber>"
// GET /form?SSI=..&PWD=..&HOST=..&PORT=..   the form sent: its fields are written to the file's "form"

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var file = Path.GetFullPath(app.Configuration["File"] ?? "thermostat.json", app.Environment.ContentRootPath);
var gate = new object();

IResult Page()
{
    string serialNumber;
    lock (gate)
        serialNumber = (string)JsonNode.Parse(File.ReadAllText(file))["serialNumber"];
    return Results.Content($"<html><body><p>Thermostat S/N: {WebUtility.HtmlEncode(serialNumber)}</p></body></html>", "text/html");
}

app.MapGet("/", Page);

app.MapGet("/form", (HttpRequest req) =>
{
    lock (gate)
    {
        var json = JsonNode.Parse(File.ReadAllText(file)).AsObject();
        json["form"] = new JsonObject(req.Query.Select(x => new System.Collections.Generic.KeyValuePair<string, JsonNode>(x.Key, (string)x.Value)));
        File.WriteAllText(file, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
    return Page();
});

app.Run();
