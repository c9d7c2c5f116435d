// Stand-in for the backend's GraphQL endpoint (GraphQLClient:EndPoint, /_graph) for the one operation
// the apps send it: the mutation `geofencingEvent(event: AppGeofencingCreateEvents!)` of auto-away
// (004_Bliss2/src/AutoAwayService.cs), by the user of the Bearer token. Each event is kept in memory
// for the user, logged ("geofencingEvent <email> house <handle> away|home"), and answered with the
// event's fields the app asks for; any other query gets a GraphQL error.

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// Recognises only the geofencingEvent mutation, by matching the query text, and never reads the
/// query's selection set. The reply always carries all eight event fields. A GraphQL server, by
/// contrast, returns only the fields the query selects.
/// </summary>
static class Graph
{
    public static void MapGraph(this WebApplication app)
    {
        var events = new List<GeofencingEvent>();

        app.MapPost("/_graph", async (HttpRequest req) =>
        {
            var user = Bliss2Data.UserOf(req.HttpContext);
            if (user == null)
            {
                return Results.Unauthorized();
            }

            using var body = await JsonDocument.ParseAsync(req.Body);
            var query = body.RootElement.TryGetProperty("query", out var q) ? q.GetString() : null;
            if (query == null || !Regex.IsMatch(query, @"^\s*mutation\b[^{]*\{\s*geofencingEvent\b")
                || !body.RootElement.TryGetProperty("variables", out var variables) || !variables.TryGetProperty("event", out var e)
                || !Guid.TryParse(e.GetProperty("handle").GetString(), out var houseHandle))
            {
                return Results.Json(new { errors = new[] { new { message = "The stand-in answers only the mutation geofencingEvent(event: {handle, clientId, latitude, longitude, away})." } } });
            }

            var geofencingEvent = new GeofencingEvent
            {
                Handle = Guid.NewGuid(),
                UserId = new Guid(user.Id, 0, 0, new byte[8]),
                HouseHandle = houseHandle,
                ClientId = e.TryGetProperty("clientId", out var clientId) ? clientId.GetString() : null,
                Latitude = e.GetProperty("latitude").GetDouble(),
                Longitude = e.GetProperty("longitude").GetDouble(),
                Away = e.GetProperty("away").GetBoolean(),
                Stamp = DateTime.UtcNow,
            };
            lock (events)
            {
                events.Add(geofencingEvent);
            }
            app.Logger.LogInformation("geofencingEvent {Email} house {House} {State}", user.Email, houseHandle, geofencingEvent.Away ? "away" : "home");

            return Results.Json(new
            {
                data = new
                {
                    geofencingEvent = new
                    {
                        handle = geofencingEvent.Handle,
                        userId = geofencingEvent.UserId,
                        houseHandle = geofencingEvent.HouseHandle,
                        clientId = geofencingEvent.ClientId,
                        latitude = geofencingEvent.Latitude,
                        longitude = geofencingEvent.Longitude,
                        away = geofencingEvent.Away,
                        stamp = geofencingEvent.Stamp.ToString("o"),
                    },
                },
            });
        });
    }
}

class GeofencingEvent
{
    public Guid Handle { get; set; }
    public Guid UserId { get; set; }
    public Guid HouseHandle { get; set; }
    public string ClientId { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool Away { get; set; }
    public DateTime Stamp { get; set; }
}
