/*
 * Tests sign-in, refresh and sign-out of AuthenticationService against two providers: the mock
 * provider, and the OAuth2 user-credentials provider talking to a small in-process OpenID server.
 * Each test builds the service in a fresh DI container whose only persistence is an in-memory
 * secrets store. What a sign-in writes under the SigninResult key can therefore be read back,
 * altered, or handed to a second service instance that plays the next start of the app. The OpenID
 * server listens on a port the OS picks and is disposed at the end of each test that starts it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Velravo.WebApp;
using Xunit;

namespace Velravo.WebApp.Tests
{
    public class AuthenticationServiceTests
    {
        /// <summary>
        /// Secrets store backed by a concurrent dictionary; the public Secrets field lets tests
        /// read and seed the raw JSON the service persists.
        /// </summary>
        class MemorySecretsStore : ISecretsStore
        {
            public readonly ConcurrentDictionary<string, string> Secrets = new ConcurrentDictionary<string, string>();

            /// <summary>
            /// A missing key yields null rather than throwing, which is what the service sees
            /// before any sign-in.
            /// </summary>
            public Task<string> GetSecret(string key) => Task.FromResult(Secrets.TryGetValue(key, out var value) ? value : null);

            public Task PutSecret(string key, string secret)
            {
                // Indexer assignment overwrites an existing key, so a later sign-in or sign-out
                // replaces the stored value.
                Secrets[key] = secret;
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Registers the store as ISecretsStore, logging, an HTTP client factory and the service
        /// itself. It then runs configure last, so the caller adds the provider options and the
        /// IAuthenticationService implementation before the service is resolved from a new
        /// provider.
        /// </summary>
        static AuthenticationService CreateAuthenticationService(ISecretsStore store, Action<IServiceCollection> configure)
        {
            var services = new ServiceCollection()
                .AddLogging()
                .AddSingleton(store)
                .AddSingleton<AuthenticationService>();
            services.AddHttpClient();
            configure(services);
            return services.BuildServiceProvider().GetRequiredService<AuthenticationService>();
        }

        [Fact]
        public async Task MockSigninRefreshSignout()
        {
            var store = new MemorySecretsStore();
            var auth = CreateAuthenticationService(store, services => services
                .Configure<MockAuthenticationServiceOptions>(o => o.UserId = "user-1")
                .AddSingleton<IAuthenticationService, MockAuthenticationService>());

            var signin = await auth.SigninAsync(new SigninArguments { Method = "mock", Username = "ann", Password = "pw" });

            Assert.Equal("mock", signin.Method);
            // The service persists the sign-in as JSON under this key; the user id there comes
            // from the mock options, not from the username.
            Assert.Equal("user-1", JsonConvert.DeserializeObject<SigninResult>(store.Secrets["AuthenticationService.SigninResult"]).UserId);
            var refreshed = await auth.RefreshAuthenitcationAsync();
            // With the mock provider, a refresh keeps the same access token.
            Assert.Equal(signin.AccessToken, refreshed.AccessToken);
            Assert.Equal("user-1", await auth.GetUserIdAsync());
            // The client id follows the signed-in user, so it equals one generated for that user
            // id.
            Assert.Equal(await auth.GenerateClientIdAsync("user-1"), await auth.GetClientIdAsync());

            await auth.SignoutAsync();

            Assert.Null(await auth.GetUserIdAsync());
            // Sign-out writes null under the key rather than removing it; the indexer would throw
            // on a missing key.
            Assert.Null(store.Secrets["AuthenticationService.SigninResult"]);
        }

        /// <summary>
        /// A small OpenID server on 127.0.0.1: discovery, the password and refresh-token grants,
        /// userinfo. One user, ann/secret.
        /// </summary>
        static async Task<WebApplication> StartOpenIdServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the OS pick a free port; tests read the bound address from Urls after
            // StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            // Endpoint URLs are built from the incoming request, so the discovery document names
            // the port actually bound.
            string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
            // Token sets are numbered: the password grant returns set 1 and refreshing with
            // refresh-1 returns set 2, so a test can tell which grant produced a token.
            IResult Tokens(int n) => Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = "access-" + n, ["refresh_token"] = "refresh-" + n, ["token_type"] = "Bearer", ["expires_in"] = 3600,
            });

            app.MapGet("/.well-known/openid-configuration", (HttpContext c) => Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = Base(c),
                ["token_endpoint"] = Base(c) + "/connect/token",
                ["userinfo_endpoint"] = Base(c) + "/connect/userinfo",
                ["jwks_uri"] = Base(c) + "/jwks",
            }));
            // The discovery document points here, so the route answers with an empty key list.
            app.MapGet("/jwks", () => Results.Json(new { keys = new object[0] }));
            app.MapPost("/connect/token", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                // Only ann/secret passes; any other form, such as refreshing with refresh-2, falls
                // through to a 400 invalid_grant.
                if (form["grant_type"] == "password" && form["username"] == "ann" && form["password"] == "secret")
                    return Tokens(1);
                if (form["grant_type"] == "refresh_token" && form["refresh_token"] == "refresh-1")
                    return Tokens(2);
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            });
            // Any bearer token issued above (access-1 or access-2) is accepted; the claims give
            // user id user-1 and the name parts that become FullName "Ann Lee".
            app.MapGet("/connect/userinfo", (HttpContext c) => c.Request.Headers.Authorization.ToString().StartsWith("Bearer access-")
                ? Results.Json(new Dictionary<string, object> { ["sub"] = "user-1", ["email"] = "ann@example.com", ["given_name"] = "Ann", ["family_name"] = "Lee" })
                : Results.Unauthorized());

            await app.StartAsync();
            return app;
        }

        static AuthenticationService CreateUserCredentialsAuthenticationService(ISecretsStore store, string authority) =>
            CreateAuthenticationService(store, services => services
                .Configure<OAuth2UserCredentialsAuthenticationServiceOptions>(o => { o.Authority = authority; o.ClientId = "app"; o.ClientSecret = "app-secret"; })
                .AddSingleton<IAuthenticationService, OAuth2UserCredentialsAuthenticationService>());

        [Fact]
        public async Task UserCredentialsSigninAndRefresh()
        {
            await using var server = await StartOpenIdServer();
            var store = new MemorySecretsStore();

            // Urls holds the one configured address with the real port filled in, so Single
            // returns it.
            var signin = await CreateUserCredentialsAuthenticationService(store, server.Urls.Single())
                .SigninAsync(new SigninArguments { Method = "user-credentials", Username = "ann", Password = "secret" });

            Assert.Equal("user-1", signin.UserId);
            Assert.Equal("Ann Lee", signin.FullName);
            Assert.Equal("access-1", signin.AccessToken);

            // An expired sign-in, as the next start of the app finds it, is refreshed at the token endpoint.
            signin.ExpiresAtUtc = DateTime.UtcNow.AddHours(-1);
            await store.PutSecret("AuthenticationService.SigninResult", JsonConvert.SerializeObject(signin));
            // access-2 can only come from the refresh-token grant with refresh-1, so the
            // assertions below show that the stored refresh token was used.
            var refreshed = await CreateUserCredentialsAuthenticationService(store, server.Urls.Single()).RefreshAuthenitcationAsync();

            Assert.Equal("access-2", refreshed.AccessToken);
            Assert.Equal("user-credentials", refreshed.Method);
            // The refresh must also replace the past expiry so that IsValid holds again.
            Assert.True(refreshed.IsValid());
        }

        [Fact]
        public async Task UserCredentialsWrongPasswordFails()
        {
            await using var server = await StartOpenIdServer();
            var store = new MemorySecretsStore();
            var auth = CreateUserCredentialsAuthenticationService(store, server.Urls.Single());

            // The token endpoint answers 400 invalid_grant; the service reports this as a null
            // result instead of throwing, and no user id is recorded.
            Assert.Null(await auth.SigninAsync(new SigninArguments { Method = "user-credentials", Username = "ann", Password = "wrong" }));
            Assert.Null(await auth.GetUserIdAsync());
        }
    }
}
