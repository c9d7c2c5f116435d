// Stand-in for the backend servers the apps call: the sign-in (OpenID) server with its login,
// register and Apple pages, the account and device-configuration REST APIs, and Bliss2's REST API
// and sync hub (Bliss2Data.cs, SyncHub.cs). Everything is kept in memory and answered from it;
// users come from users.json (a registered user is added in memory only), what a Bliss2 user holds
// at start from devices.json.
//
// Token forms:
// - access, refresh and id tokens, authorization codes, mobile tokens and login tokens are random
//   opaque strings: "at-", "rt-", "id-", "ac-", "mt-", "lt-" followed by 32 hex digits. Refresh
//   tokens may be used again (each refresh answers the same one).
// - external tokens taken by the velravo:token:* grants: "google:<email>" (identity_token),
//   "facebook:<email>" (access_token) and "apple:<email>" (identity_token, as the Apple page below
//   hands it out); <email> must be a known user.
// Pages (sign in, register, Apple ID) are forms sent by GET or POST to their own address, so a
// browser presses "sign in" by loading the page's URL with "&username=<email>&password=<password>"
// appended (register: "&email=..&password=..&given_name=..&family_name=..").

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSignalR();
var app = builder.Build();

var settings = app.Configuration.GetSection("Server");
var tokenLifetime = settings.GetValue("TokenLifetimeSeconds", 3600);
var users = JsonSerializer.Deserialize<List<User>>(
    File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, settings["UsersFile"] ?? "users.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
foreach (var u in users)
{
    u.MobileToken = NewToken("mt");
    u.LastUpdate = DateTime.UtcNow;
}

var gate = new object();
var accessTokens = new Dictionary<string, Grant>();
var refreshTokens = new Dictionary<string, Grant>();
var codes = new Dictionary<string, Grant>();
var loginTokens = new Dictionary<string, Grant>();
var configurations = new List<Configuration>();
var sharedConfigurations = new List<SharedConfiguration>();
var getPost = new[] { "GET", "POST" };
Bliss2Data.TokenUser = TokenUser;
Bliss2Data.Load(Path.Combine(app.Environment.ContentRootPath, settings["DevicesFile"] ?? "devices.json"));
SyncHub.Map(app);
Bliss1.Map(app);
Bliss2Setup.Map(app);

// OpenID discovery: IdentityModel wants the issuer to equal the authority the app is set to.
app.MapGet("/.well-known/openid-configuration", (HttpRequest req) =>
{
    var issuer = $"{req.Scheme}://{req.Host}";
    // OpenID Connect Discovery requires RS256 among the id token signing algorithms. This document
    // lists only none, and the jwks address publishes an empty key set, so a client that checks id
    // token signatures has no key to check them with.
    return Results.Json(new
    {
        issuer,
        authorization_endpoint = issuer + "/connect/authorize",
        token_endpoint = issuer + "/connect/token",
        userinfo_endpoint = issuer + "/connect/userinfo",
        jwks_uri = issuer + "/.well-known/openid-configuration/jwks",
        response_types_supported = new[] { "code" },
        grant_types_supported = new[] { "password", "refresh_token", "authorization_code", "velravo:token:google", "velravo:token:facebook", "velravo:token:apple" },
        subject_types_supported = new[] { "public" },
        id_token_signing_alg_values_supported = new[] { "none" },
    });
});

app.MapGet("/.well-known/openid-configuration/jwks", () => Results.Json(new { keys = new object[0] }));

app.MapPost("/connect/token", async (HttpRequest req) =>
{
    var f = await Fields(req);
    var scope = f.GetValueOrDefault("scope");
    User user = null;
    Grant grant;
    switch (f.GetValueOrDefault("grant_type"))
    {
        case "password":
            user = CheckPassword(f.GetValueOrDefault("username"), f.GetValueOrDefault("password"));
            break;
        case "refresh_token":
            lock (gate)
            {
                if (refreshTokens.TryGetValue(f.GetValueOrDefault("refresh_token") ?? "", out grant))
                {
                    user = grant.User;
                    // A refresh that names its own scope keeps that scope even when it is wider
                    // than the one first granted. OAuth 2.0 does not allow a refresh to gain scope
                    // that the original grant lacked.
                    scope ??= grant.Scope;
                }
            }
            break;
        case "authorization_code":
            lock (gate)
            {
                // The code is not tied to the client it was issued to: client_id is never
                // compared, and no PKCE code_verifier is checked. OAuth 2.0 requires the token
                // endpoint to make sure a code is redeemed only by the client it was issued to.
                if (codes.Remove(f.GetValueOrDefault("code") ?? "", out grant) && grant.ExpiresAtUtc > DateTime.UtcNow && grant.RedirectUri == f.GetValueOrDefault("redirect_uri"))
                {
                    user = grant.User;
                    scope = grant.Scope;
                }
            }
            break;
        case "velravo:token:google":
            user = ExternalUser("google", f.GetValueOrDefault("identity_token"));
            break;
        case "velravo:token:facebook":
            user = ExternalUser("facebook", f.GetValueOrDefault("access_token"));
            break;
        case "velravo:token:apple":
            user = ExternalUser("apple", f.GetValueOrDefault("identity_token"));
            break;
        default:
            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    }

    if (user == null)
    {
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    }

    var accessToken = NewToken("at");
    var refreshToken = f.GetValueOrDefault("grant_type") == "refresh_token" ? f["refresh_token"] : NewToken("rt");
    lock (gate)
    {
        accessTokens[accessToken] = new Grant { User = user, Scope = scope, ExpiresAtUtc = DateTime.UtcNow.AddSeconds(tokenLifetime) };
        refreshTokens[refreshToken] = new Grant { User = user, Scope = scope };
    }

    // The id_token is a random opaque string that is not stored anywhere. OpenID Connect requires
    // the id token to be a JWT carrying the issuer, subject, audience and expiry.
    return Results.Json(new
    {
        access_token = accessToken,
        token_type = "Bearer",
        expires_in = tokenLifetime,
        refresh_token = refreshToken,
        id_token = NewToken("id"),
        scope,
    });
});

app.MapMethods("/connect/userinfo", getPost, (HttpRequest req) =>
{
    var user = BearerUser(req);
    if (user == null)
    {
        return Results.Unauthorized();
    }

    return Results.Json(new { sub = user.Id.ToString(), email = user.Email, given_name = user.GivenName, family_name = user.FamilyName, name = user.Name });
});

// The Finder sign-in page, opened by FinderAuthenticationActivity; it answers the code to
// finder://callback (the app's redirect_uri).
app.MapMethods("/connect/authorize", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    var redirectUri = f.GetValueOrDefault("redirect_uri");
    if (string.IsNullOrEmpty(redirectUri) || f.GetValueOrDefault("response_type") != "code")
    {
        return Results.BadRequest("redirect_uri and response_type=code are required");
    }

    string error = null;
    if (f.ContainsKey("username"))
    {
        var user = CheckPassword(f["username"], f.GetValueOrDefault("password"));
        if (user != null)
        {
            var code = NewToken("ac");
            lock (gate)
            {
                codes[code] = new Grant { User = user, Scope = f.GetValueOrDefault("scope"), RedirectUri = redirectUri, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) };
            }
            return Results.Redirect(AddQuery(redirectUri, ("code", code), ("scope", f.GetValueOrDefault("scope")), ("state", f.GetValueOrDefault("state"))));
        }
        error = "Wrong email or password.";
    }

    return Page("Sign in", f, new[] { "client_id", "response_type", "state", "scope", "redirect_uri", "language" }, new[] { "username", "password" }, error);
});

// The Finder register page; a new user goes back to finder://callback.
app.MapMethods("/access/register", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    string error = null;
    if (f.ContainsKey("email"))
    {
        var email = f["email"];
        var password = f.GetValueOrDefault("password");
        lock (gate)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                error = "Email and password are required.";
            }
            else if (FindUser(email) != null)
            {
                error = "This email is already registered.";
            }
            else
            {
                users.Add(new User
                {
                    Id = users.Max(x => x.Id) + 1,
                    Email = email,
                    Password = password,
                    GivenName = f.GetValueOrDefault("given_name"),
                    FamilyName = f.GetValueOrDefault("family_name"),
                    SharingCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)),
                    MobileToken = NewToken("mt"),
                    LastUpdate = DateTime.UtcNow,
                });
            }
        }
        if (error == null)
        {
            return Results.Redirect("finder://callback");
        }
    }

    return Page("Register", f, new[] { "client_id", "language" }, new[] { "email", "password", "given_name", "family_name" }, error);
});

// Apple's sign-in page (https://appleid.apple.com/auth/authorize in the app: the browser maps that
// host here). It sends the Apple identity token to the redirect_uri by a redirect, where Apple
// would post a form.
app.MapMethods("/auth/authorize", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    var redirectUri = f.GetValueOrDefault("redirect_uri");
    if (string.IsNullOrEmpty(redirectUri))
    {
        return Results.BadRequest("redirect_uri is required");
    }

    string error = null;
    if (f.ContainsKey("username"))
    {
        var user = CheckPassword(f["username"], f.GetValueOrDefault("password"));
        if (user != null)
        {
            return Results.Redirect(AddQuery(redirectUri, ("id_token", "apple:" + user.Email), ("state", f.GetValueOrDefault("state"))));
        }
        error = "Wrong Apple ID or password.";
    }

    return Page("Sign in with Apple", f, new[] { "response_type", "response_mode", "client_id", "scope", "state", "redirect_uri" }, new[] { "username", "password" }, error);
});

// The server's Apple redirect_uri (AppleRedirectUri): hands the token on to apple://callback.
app.MapMethods("/signin-apple", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    return Results.Redirect(AddQuery("apple://callback", ("token", f.GetValueOrDefault("id_token")), ("state", f.GetValueOrDefault("state"))));
});

app.MapGet("/_api/v1/auth/mobile/user-info", (HttpRequest req) =>
{
    var user = BearerUser(req);
    if (user == null)
    {
        return Results.Unauthorized();
    }

    return Results.Json(new
    {
        result = "OK",
        data = new
        {
            id = user.Id,
            handle = user.Id.ToString(),
            username = user.Email,
            firstName = user.GivenName,
            lastName = user.FamilyName,
            email = user.Email,
            sharingCode = user.SharingCode,
            mobileToken = user.MobileToken,
            lastUpdate = user.LastUpdate,
        },
    });
});

// Bliss2's account register and password mail: JSON bodies, answers in the app's ApiResponse shape.
app.MapPost("/_api/v1/auth/mobile/register", async (HttpRequest req) =>
{
    var f = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(req.Body, Bliss2Data.Json);
    var email = f.GetValueOrDefault("email");
    var password = f.GetValueOrDefault("password");
    User user;
    lock (gate)
    {
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            return Results.Json(new { result = "ERROR", resultCode = "INVALID-DATA" });
        }
        if (FindUser(email) != null)
        {
            return Results.Json(new { result = "ERROR", resultCode = "EMAIL-ALREADY-REGISTERED" });
        }
        users.Add(user = new User
        {
            Id = users.Max(x => x.Id) + 1,
            Email = email,
            Password = password,
            GivenName = f.GetValueOrDefault("givenName"),
            FamilyName = f.GetValueOrDefault("lastName"),
            SharingCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)),
            MobileToken = NewToken("mt"),
            LastUpdate = DateTime.UtcNow,
        });
    }
    return Results.Json(new { result = "OK", data = new { handle = user.Id.ToString() } });
});

// The mail itself goes nowhere: a known email is answered OK.
app.MapPost("/_api/auth/send-password-update-email", async (HttpRequest req) =>
{
    var f = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(req.Body, Bliss2Data.Json);
    return FindUser(f.GetValueOrDefault("email")) != null
        ? Results.Json(new { result = "OK" })
        : Results.Json(new { result = "ERROR", resultCode = "UNKNOWN-EMAIL" });
});

// A new house of the signed-in user (form HouseHandle, Name, Timezone), kept with its houses.
app.MapPost("/_api/bliss/register-house", async (HttpRequest req) =>
{
    var user = BearerUser(req);
    if (user == null)
    {
        return Results.Unauthorized();
    }

    var f = await Fields(req);
    if (string.IsNullOrEmpty(f.GetValueOrDefault("Name")) || string.IsNullOrEmpty(f.GetValueOrDefault("Timezone")))
    {
        return Results.Json(new { result = "ERROR", resultCode = "INVALID-DATA" });
    }
    var house = new JsonObject
    {
        ["handle"] = string.IsNullOrEmpty(f.GetValueOrDefault("HouseHandle")) ? Guid.NewGuid().ToString() : f["HouseHandle"],
        ["name"] = f["Name"],
        ["timezone"] = f["Timezone"],
    };
    var account = Bliss2Data.Of(user);
    lock (account)
    {
        var houses = JsonNode.Parse(account.Houses).AsArray();
        foreach (var same in houses.Where(x => (string)x["handle"] == (string)house["handle"]).ToList())
        {
            houses.Remove(same);
        }
        houses.Add(house.DeepClone());
        account.Houses = houses.ToJsonString();
        account.HousesVersion = account.Changed();
    }
    return Results.Json(new { result = "OK", data = house });
});

app.MapPost("/_api/v1/auth/generate-login-token", (HttpRequest req) =>
{
    var user = BearerUser(req);
    if (user == null)
    {
        return Results.Unauthorized();
    }

    var loginToken = NewToken("lt");
    lock (gate)
    {
        loginTokens[loginToken] = new Grant { User = user, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) };
    }
    return Results.Json(new { result = "OK", data = loginToken });
});

// The account page opened in the browser with a one-time login token.
app.MapGet("/_api/v1/auth/sign-in-with-token", (string token) =>
{
    Grant grant;
    lock (gate)
    {
        if (!loginTokens.Remove(token ?? "", out grant) || grant.ExpiresAtUtc < DateTime.UtcNow)
        {
            grant = null;
        }
    }
    if (grant == null)
    {
        return Results.Content("<!DOCTYPE html><html><body><p>The link is not valid.</p></body></html>", "text/html; charset=utf-8", statusCode: 401);
    }

    return Results.Content($"<!DOCTYPE html><html><head><title>Account</title></head><body><h1>Account</h1><p>Signed in as {Enc(grant.User.Name)} ({Enc(grant.User.Email)}).</p></body></html>", "text/html; charset=utf-8");
});

// Personal configurations, by mobile token; device.Data is Base64.
app.MapMethods("/device-configurations", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    var user = MobileUser(f.GetValueOrDefault("token"));
    if (user == null)
    {
        return Results.Unauthorized();
    }

    lock (gate)
    {
        if (req.Method == "GET")
        {
            return Results.Json(new Dictionary<string, object>
            {
                ["device_configurations"] = configurations.Where(x => x.UserId == user.Id).Select(x => new
                {
                    id = x.Id,
                    tag = x.Tag,
                    data = x.Data,
                    name = x.Name,
                    userId = x.UserId,
                    originId = (int?)null,
                    originUserId = (int?)null,
                    lastUpdate = x.LastUpdate,
                }).ToArray(),
            });
        }

        if (!int.TryParse(f.GetValueOrDefault("device.Id"), out var id))
        {
            return Results.BadRequest("device.Id is required");
        }

        configurations.RemoveAll(x => x.UserId == user.Id && x.Id == id);
        if (!bool.TryParse(f.GetValueOrDefault("device.IsDeleted"), out var isDeleted) || !isDeleted)
        {
            configurations.Add(new Configuration
            {
                Id = id,
                UserId = user.Id,
                Tag = f.GetValueOrDefault("device.Tag"),
                Name = f.GetValueOrDefault("device.Name"),
                Data = f.GetValueOrDefault("device.Data"),
                LastUpdate = DateTime.TryParse(f.GetValueOrDefault("device.LastUpdate"), out var lastUpdate) ? lastUpdate : DateTime.UtcNow,
            });
        }
        return Results.Json(new { result = "OK" });
    }
});

// Shared configurations, by mobile token: the sharer sends the recipient's sharing code ("code"),
// the recipient sends its own code when it marks its copy deleted. Both see the entry, the recipient
// until the sharer deletes it.
app.MapMethods("/device-configurations-shared", getPost, async (HttpRequest req) =>
{
    var f = await Fields(req);
    var user = MobileUser(f.GetValueOrDefault("token"));
    if (user == null)
    {
        return Results.Unauthorized();
    }

    lock (gate)
    {
        if (req.Method == "GET")
        {
            return Results.Json(new Dictionary<string, object>
            {
                ["device_configurations_shared"] = sharedConfigurations.Where(x => x.UserId == user.Id || x.RecipientId == user.Id && !x.IsUserDeleted).Select(x =>
                {
                    var by = users.Single(u => u.Id == x.UserId);
                    var to = users.Single(u => u.Id == x.RecipientId);
                    return new
                    {
                        id = x.Id,
                        tag = x.Tag,
                        data = x.Data,
                        name = x.Name,
                        userId = x.UserId,
                        recipientId = x.RecipientId,
                        notes = (string)null,
                        sharedToCode = to.SharingCode,
                        sharedToUsername = to.Email,
                        sharedToFullname = to.Name,
                        sharedByCode = by.SharingCode,
                        sharedByUsername = by.Email,
                        sharedByFullname = by.Name,
                        isUserDeleted = x.IsUserDeleted,
                        isRecipientDeleted = x.IsRecipientDeleted,
                    };
                }).ToArray(),
            });
        }

        if (!int.TryParse(f.GetValueOrDefault("device.Id"), out var id))
        {
            return Results.BadRequest("device.Id is required");
        }

        var code = f.GetValueOrDefault("code");
        SharedConfiguration entry;
        if (string.Equals(code, user.SharingCode, StringComparison.OrdinalIgnoreCase))
        {
            entry = sharedConfigurations.FirstOrDefault(x => x.Id == id && x.RecipientId == user.Id);
            if (entry == null)
            {
                return Results.NotFound("no configuration shared with this user under that id");
            }
            entry.IsRecipientDeleted = bool.TryParse(f.GetValueOrDefault("device.IsRecipientDeleted"), out var recipientDeleted) && recipientDeleted;
            return Results.Json(new { result = "OK" });
        }

        var recipient = users.FirstOrDefault(x => string.Equals(x.SharingCode, code, StringComparison.OrdinalIgnoreCase));
        if (recipient == null)
        {
            return Results.NotFound("unknown sharing code");
        }

        entry = sharedConfigurations.FirstOrDefault(x => x.Id == id && x.UserId == user.Id);
        if (entry == null)
        {
            entry = new SharedConfiguration { Id = id, UserId = user.Id };
            sharedConfigurations.Add(entry);
        }
        entry.RecipientId = recipient.Id;
        entry.Tag = f.GetValueOrDefault("device.Tag");
        entry.Name = f.GetValueOrDefault("device.Name");
        entry.Data = f.GetValueOrDefault("device.Data");
        entry.IsUserDeleted = bool.TryParse(f.GetValueOrDefault("device.IsUserDeleted"), out var userDeleted) && userDeleted;
        return Results.Json(new { result = "OK" });
    }
});

app.MapGraph();
app.MapFirmware();

app.Run();

User FindUser(string email)
{
    lock (gate)
    {
        return users.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
    }
}

User CheckPassword(string email, string password)
{
    var user = FindUser(email);
    return user != null && user.Password == password ? user : null;
}

User ExternalUser(string provider, string token)
{
    return token != null && token.StartsWith(provider + ":") ? FindUser(token.Substring(provider.Length + 1)) : null;
}

User BearerUser(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer "))
    {
        return null;
    }

    return TokenUser(header.Substring(7).Trim());
}

User TokenUser(string token)
{
    lock (gate)
    {
        return accessTokens.TryGetValue(token, out var grant) && grant.ExpiresAtUtc > DateTime.UtcNow ? grant.User : null;
    }
}

User MobileUser(string token)
{
    lock (gate)
    {
        return token == null ? null : users.FirstOrDefault(x => x.MobileToken == token);
    }
}

static string NewToken(string prefix)
{
    return prefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

static async Task<Dictionary<string, string>> Fields(HttpRequest req)
{
    var fields = req.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
    if (req.HasFormContentType)
    {
        foreach (var x in await req.ReadFormAsync())
        {
            fields[x.Key] = x.Value.ToString();
        }
    }
    return fields;
}

static string AddQuery(string uri, params (string Key, string Value)[] values)
{
    return uri + (uri.Contains('?') ? "&" : "?") + string.Join("&", values.Where(x => x.Value != null).Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)));
}

static string Enc(string value)
{
    return WebUtility.HtmlEncode(value);
}

// A form page sent by GET to its own address: the request's fields go back as hidden inputs.
static IResult Page(string title, Dictionary<string, string> fields, string[] hidden, string[] inputs, string error)
{
    var html = new StringBuilder();
    html.Append($"<!DOCTYPE html><html><head><title>{Enc(title)}</title></head><body><h1>{Enc(title)}</h1>");
    if (error != null)
    {
        html.Append($"<p class=\"error\">{Enc(error)}</p>");
    }
    html.Append("<form method=\"get\">");
    foreach (var name in hidden.Where(fields.ContainsKey))
    {
        html.Append($"<input type=\"hidden\" name=\"{name}\" value=\"{Enc(fields[name])}\">");
    }
    foreach (var name in inputs)
    {
        html.Append($"<label>{name} <input type=\"{(name == "password" ? "password" : "text")}\" name=\"{name}\"></label>");
    }
    html.Append($"<button type=\"submit\">{Enc(title)}</button></form></body></html>");
    return Results.Content(html.ToString(), "text/html; charset=utf-8");
}

class User
{
    public int Id { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string GivenName { get; set; }
    public string FamilyName { get; set; }
    public string SharingCode { get; set; }
    public string MobileToken { get; set; }
    public DateTime LastUpdate { get; set; }
    public string Name => (GivenName + " " + FamilyName).Trim();
}

class Grant
{
    public User User { get; set; }
    public string Scope { get; set; }
    public string RedirectUri { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

class Configuration
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Tag { get; set; }
    public string Name { get; set; }
    public string Data { get; set; }
    public DateTime LastUpdate { get; set; }
}

class SharedConfiguration
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int RecipientId { get; set; }
    public string Tag { get; set; }
    public string Name { get; set; }
    public string Data { get; set; }
    public bool IsUserDeleted { get; set; }
    public bool IsRecipientDeleted { get; set; }
}
