/*
 * Synchronizes device configurations, personal and shared, between a local database and a remote
 * API. An authenticated user-info call supplies the user id and mobile token that every API
 * request carries. RetrieveConfigurations downloads both lists and merges each into its local
 * table inside a transaction. The merge decodes each base64 binary payload into JSON and leaves
 * rows marked PENDING untouched. PushLocalConfigurations goes the other way for PENDING rows: it
 * re-serializes the stored JSON to binary, posts it, and records DONE or ERROR per row. The status
 * strings in ConfigurationStatus link the two directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using GarlaVia;
using Gluon;
using Gluon.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ToolboxNfc.Model;

namespace Velravo.WebApp
{
    public class CompConfigurationService
    {
        /// <summary>
        /// Returns a serializer for a device tag; both push and merge use it to convert between the
        /// stored JSON and the binary wire format.
        /// </summary>
        private readonly DeviceNfcSerializerFactory serializerFactory;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly DatabaseContext database;
        private readonly AuthenticationService authenticationService;
        private readonly CompConfigurationServiceOptions options;
        private readonly ILogger<CompConfigurationService> logger;

        /// <summary>
        /// Every dependency is required and a null argument throws ArgumentNullException;
        /// options.Value is read once here and kept for the service's lifetime.
        /// </summary>
        public CompConfigurationService(DeviceNfcSerializerFactory serializerFactory, IHttpClientFactory httpClientFactory, DatabaseContext database, AuthenticationService authenticationService, IOptions<CompConfigurationServiceOptions> options, ILogger<CompConfigurationService> logger)
        {
            this.serializerFactory = serializerFactory ?? throw new ArgumentNullException(nameof(serializerFactory));
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets the user informtion.
        /// </summary>
        /// <returns></returns>
        public async Task<CompConfigurationUser> GetUserInfo()
        {
            // Each call refreshes authentication and builds a new client, so every caller of
            // GetUserInfo pays for an auth round trip.
            var httpClient = await CreateAuthHttpClient();

            // The leading slash makes the path absolute on the host, so by Uri resolution any path
            // part of AuthEndPoint is dropped.
            HttpResponseMessage response = await httpClient.GetAsync("/_api/v1/auth/mobile/user-info");

            // A non-success status returns null; retrieval then stops silently, and a push marks
            // the row ERROR.
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                // Only the nested Data object is read, so the response must wrap the user under a
                // Data property.
                var result = JsonConvert.DeserializeObject<UserInfoResult>(content);
                return new CompConfigurationUser
                {
                    Id = result.Data.Id,
                    MobileToken = result.Data.MobileToken,
                    SharingCode = result.Data.SharingCode,
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieves all the configurations (personal and shared) available for the
        /// currently authenticated user. The entirety of the list is fetched at once
        /// and merged with any existing local configuration.
        /// </summary>
        /// <returns></returns>
        public async Task RetrieveConfigurations()
        {
            // GetUserInfo runs outside the try below, so a network failure there reaches the
            // caller instead of being logged here.
            var userInfo = await GetUserInfo();
            if (userInfo == null)
            {
                return;
            }

            // Retrieve personal configurations

            var httpClient = CreateApiHttpClient();

            try
            {

                // The mobile token from user info, not the bearer token, identifies the user to
                // the configuration API.
                var response = await httpClient.GetAsync($"device-configurations?token={userInfo.MobileToken}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LegacyConfigurationResult>(content);
                    // A missing array logs a count of 0, and the merge below returns at once on
                    // null.
                    logger.LogTrace("Received {0} configurations for user {1}.", result.DeviceConfigurations?.Length ?? 0, userInfo.Id);

                    await MergeLocalConfigurations(result.DeviceConfigurations);
                }
                else
                {
                    logger.LogError("Error while retrieving configurations for user {0}: {1}", userInfo.Id, response.StatusCode);
                }

                // Retrieve shared configurations

                response = await httpClient.GetAsync($"device-configurations-shared?token={userInfo.MobileToken}");

                // The shared fetch still runs when the personal fetch returned an error status;
                // only an exception, for example from the merge, skips it.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LegacySharedConfigurationResult>(content);
                    logger.LogTrace("Received {0} shared configurations for user {1}.", result.DeviceConfigurationsShared?.Length ?? 0, userInfo.Id);

                    await MergeLocalSharedConfigurations(result.DeviceConfigurationsShared, userInfo.Id);
                }
                else
                {
                    logger.LogError("Error while retrieving shared configurations for user {0}: {1}", userInfo.Id, response.StatusCode);
                }

            }
            catch (Exception e)
            {
                // Catches failures from both fetches and both merges, so the method itself does
                // not throw once user info is known.
                logger.LogError(e, "Unexpected error while retrieving configurations for user {0}", userInfo.Id);
            }
        }

        /// <summary>
        /// Pushes all the local configurations for the currently authenticated user.
        /// </summary>
        /// <returns></returns>
        public async Task PushLocalConfigurations()
        {
            // {0} is bound to ConfigurationStatus.Pending, so only rows whose status column holds
            // PENDING are pushed.
            var configs = await database.ExecuteQueryAsync<DeviceConfiguration>(@"
                SELECT *
                FROM device_configuration
                WHERE status = {0}
            ", ConfigurationStatus.Pending);

            foreach (var savedConfiguration in configs)
            {
                try
                {
                    var done = await SaveConfiguration(savedConfiguration);
                    // A false result, meaning no user info or an error status,
                    // marks the row as an error, which takes it out of the pending query above.
                    savedConfiguration.Status = done ? ConfigurationStatus.Done : ConfigurationStatus.Error;
                }
                catch (Exception ex)
                {
                    // After an exception the status is left as it was, so the row is still PENDING
                    // when written below and the next push retries it.
                    logger.LogError(ex, "Error while pushing configuration {0}/{1}. It will be tried again later.", savedConfiguration?.Id, savedConfiguration?.Name);
                }
               
                // Runs for every row, even after an exception, and persists DONE, ERROR or the
                // unchanged PENDING.
                await database.UpdateAsync(savedConfiguration);
            }

            var sharedConfigs = await database.ExecuteQueryAsync<DeviceConfigurationShared>(@"
                SELECT *
                FROM device_configuration_shared
                WHERE status = {0}
            ", ConfigurationStatus.Pending);

            // Same pass as above for shared rows, with the same status outcomes.
            foreach (var sharedConfiguration in sharedConfigs)
            {
                try
                {
                    var done = await SaveSharedConfiguration(sharedConfiguration);
                    sharedConfiguration.Status = done ? ConfigurationStatus.Done : ConfigurationStatus.Error;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error while pushing configuration {0}/{1}. It will be tried again later.", sharedConfiguration?.Id, sharedConfiguration?.Name);
                }
                await database.UpdateAsync(sharedConfiguration);
            }
        }

        /// <summary>
        /// User info is fetched again for each row: pushing 3 rows makes 3 auth refreshes and 3
        /// user-info requests, plus 3 posts.
        /// </summary>
        private async Task<bool> SaveConfiguration(DeviceConfiguration configuration)
        {
            var userInfo = await GetUserInfo();

            if (userInfo == null)
            {
                return false;
            }

            var httpClient = CreateApiHttpClient();

            try
            {
                // As the configuration might be local, the DNA version could have changed since the last sync upload.
                var serializer = serializerFactory.GetSerializer(configuration.DeviceTag);
                // The stored JSON is read back into the device model so that the posted bytes use
                // this tag's serializer as it is now.
                var device = serializer.JsonToData(configuration.Configuration);
                // The binary configuration travels as a base64 string inside a form field.
                var configBytes = Convert.ToBase64String(serializer.SerializeConfiguration(device));

                // IsDeleted is sent as True or False by bool.ToString, and LastUpdate is the local
                // Stamp string unchanged.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("token", userInfo.MobileToken),
                    new KeyValuePair<string, string>("device.Id", configuration.Id.ToString()),
                    new KeyValuePair<string, string>("device.UserId", userInfo.Id.ToString()),
                    new KeyValuePair<string, string>("device.Tag", configuration.DeviceTag),
                    new KeyValuePair<string, string>("device.Name", configuration.Name),
                    new KeyValuePair<string, string>("device.Data", configBytes),
                    new KeyValuePair<string, string>("device.LastUpdate", configuration.Stamp),
                    new KeyValuePair<string, string>("device.IsDeleted", configuration.IsDeleted.ToString()),
                });

                // The token goes both in the query string and in the form body.
                var response = await httpClient.PostAsync($"device-configurations?token={userInfo.MobileToken}", content);

                // A non-success status is logged and returned as false, which
                // PushLocalConfigurations records as ERROR.
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError("Error while saving configurations for user {1}: {2}", userInfo.Id, response.StatusCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error while saving configuration for user {1}", userInfo.Id);
                // The rethrow lets the caller's catch leave the row PENDING for a retry.
                throw;
            }

            return true;
        }

        private async Task<bool> SaveSharedConfiguration(DeviceConfigurationShared configuration)
        {
            var userInfo = await GetUserInfo();

            if (userInfo == null)
            {
                return false;
            }

            var httpClient = CreateApiHttpClient();

            try
            {
                // As the configuration might be local, the DNA version could have changed since the last sync upload.
                var serializer = serializerFactory.GetSerializer(configuration.DeviceTag);
                var device = serializer.JsonToData(configuration.Configuration);
                var configBytes = Convert.ToBase64String(serializer.SerializeConfiguration(device));

                // The code field carries SharedToToken. Each deletion flag is sent only for the
                // side the current user holds. For example, with user 7, UserId 7, RecipientId 9
                // and both flags set, IsUserDeleted goes as True and IsRecipientDeleted as False.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("token", userInfo.MobileToken),
                    new KeyValuePair<string, string>("code", configuration.SharedToToken),
                    new KeyValuePair<string, string>("device.Id", configuration.Id.ToString()),
                    new KeyValuePair<string, string>("device.UserId", userInfo.Id.ToString()),
                    new KeyValuePair<string, string>("device.Tag", configuration.DeviceTag),
                    new KeyValuePair<string, string>("device.Name", configuration.Name),
                    new KeyValuePair<string, string>("device.Data", configBytes),
                    new KeyValuePair<string, string>("device.LastUpdate", configuration.Stamp),
                    new KeyValuePair<string, string>("device.IsUserDeleted", (configuration.UserId == userInfo.Id && configuration.IsUserDeleted).ToString()),
                    new KeyValuePair<string, string>("device.IsRecipientDeleted", (configuration.RecipientId == userInfo.Id && configuration.IsRecipientDeleted).ToString()),
                });

                var response = await httpClient.PostAsync($"device-configurations-shared?token={userInfo.MobileToken}", content);

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError("Error while saving shared configurations for user {1}: {2}", userInfo.Id, response.StatusCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error while saving shared configuration for user {1}", userInfo.Id);
                // Rethrown so the row stays PENDING, as for personal configurations.
                throw;
            }

            return true;
        }

        /// <summary>
        /// Merges local config with server config.
        /// </summary>
        /// <param name="deviceConfigurations"></param>
        /// <returns></returns>
        private async Task MergeLocalConfigurations(LegacyConfiguration[] deviceConfigurations)
        {
            // A null array, as when the response had no device_configurations, leaves the local
            // table untouched.
            if (deviceConfigurations == null)
            {
                return;
            }

            // We should use a transaction to avoid altering database during the process
            var transaction = database.Connection.BeginTransaction();

            try
            {
                // All local rows are loaded once and matched in memory by Id. SingleOrDefault
                // throws if two local rows share an Id, and that rolls back the whole merge.
                var currentConfigurations = (await database.ExecuteQueryAsync<DeviceConfiguration>(@"
                    SELECT DC.*
                    FROM device_configuration DC
                ")).AsList();

                foreach (var serverConf in deviceConfigurations)
                {
                    var serializer = serializerFactory.GetSerializer(serverConf.Tag);
                    // Invalid base64 throws FormatException here, rolling back every row merged so
                    // far in this call.
                    var configBytes = Convert.FromBase64String(serverConf.Data);
                    var device = serializer.DeserializeConfiguration(configBytes, serverConf.Tag);
                    // serverConf.Data is overwritten with JSON so both branches below store the
                    // JSON form.
                    serverConf.Data = JsonSupport.Serialize(device, true);

                    var localConf = currentConfigurations.Where(c => c.Id == serverConf.Id).SingleOrDefault();

                    if (localConf != null)
                    {
                        // A PENDING row holds local edits not yet pushed, so the server copy is
                        // skipped rather than overwriting them.
                        if (localConf.Status == ConfigurationStatus.Pending)
                        {
                            continue;
                        }

                        // If the local conf already exists, we update it
                        localConf.IsDeleted = false;
                        // Server values replace the local ones, and IsDeleted was just cleared for
                        // every row the server returns.
                        localConf.DeviceTag = serverConf.Tag;
                        localConf.Configuration = serverConf.Data;
                        localConf.Name = serverConf.Name;
                        // Stamp records the local merge time in round-trip ISO 8601 form, not the
                        // server's LastUpdate.
                        localConf.Stamp = DateTime.UtcNow.ToString("o");
                        // DONE marks the row as in sync, so the next push does not select it.
                        localConf.Status = ConfigurationStatus.Done;
                        await database.UpdateAsync(localConf);
                    }
                    else
                    {
                        // If the local conf does not exist, we create it
                        var conf = new DeviceConfiguration
                        {
                            Id = serverConf.Id,
                            IsDeleted = false,
                            DeviceTag = serverConf.Tag,
                            Configuration = serverConf.Data,
                            Name = serverConf.Name,
                            Stamp = DateTime.UtcNow.ToString("o"),
                            Status = ConfigurationStatus.Done,
                        };
                        // Inserted rows keep the server Id, so later merges match them by that Id.
                        await database.InsertAsync(conf);
                    }
                }

                // Setting the transaction to null after commit stops the finally block from
                // rolling back. An exception before this point leaves it set, and the finally
                // block then rolls back.
                transaction.Commit();
                transaction = null;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
        }

        /// <summary>
        /// Merges local shared config with server shared config.
        /// </summary>
        /// <param name="deviceConfigurations"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private async Task MergeLocalSharedConfigurations(LegacySharedConfiguration[] deviceConfigurations, int userId)
        {
            // A null array, as when the response had no device_configurations_shared, leaves the
            // local shared table untouched.
            if (deviceConfigurations == null)
            {
                return;
            }

            // We should use a transaction to avoid altering database during the process
            var transaction = database.Connection.BeginTransaction();

            try
            {
                var currentConfigurations = (await database.ExecuteQueryAsync<DeviceConfigurationShared>(@"
                    SELECT DCS.*
                    FROM device_configuration_shared DCS
                ")).AsList();

                foreach (var serverConf in deviceConfigurations)
                {
                    var serializer = serializerFactory.GetSerializer(serverConf.Tag);
                    var configBytes = Convert.FromBase64String(serverConf.Data);
                    var device = serializer.DeserializeConfiguration(configBytes, serverConf.Tag);
                    serverConf.Data = JsonSupport.Serialize(device, true);

                    // Rows match on Id and the sharer's code together, so a server row with a
                    // known Id but a different SharedByCode gets inserted as a new local row.
                    var localConf = currentConfigurations.Where(c => c.Id == serverConf.Id && c.SharedByToken == serverConf.SharedByCode).SingleOrDefault();

                    if (localConf != null)
                    {
                        // PENDING local rows are skipped so unpushed edits survive the merge.
                        if (localConf.Status == ConfigurationStatus.Pending)
                        {
                            continue;
                        }

                        // If the local conf already exists, we update it
                        localConf.IsUserDeleted = serverConf.IsUserDeleted;
                        localConf.IsRecipientDeleted = serverConf.IsRecipientDeleted;
                        localConf.DeviceTag = serverConf.Tag;
                        localConf.Configuration = serverConf.Data;
                        localConf.Name = serverConf.Name;
                        localConf.UserId = serverConf.UserId;
                        localConf.RecipientId = serverConf.RecipientId;
                        localConf.Stamp = DateTime.UtcNow.ToString("o");
                        // SharedToToken is not touched on update; only an insert takes it from
                        // SharedToCode.
                        localConf.SharedByToken = serverConf.SharedByCode;
                        localConf.SharedByFullname = serverConf.SharedByFullname;
                        localConf.SharedByEmail = serverConf.SharedByUsername;
                        localConf.SharedToFullname = serverConf.SharedToFullname;
                        localConf.SharedToEmail = serverConf.SharedToUsername;
                        localConf.Status = ConfigurationStatus.Done;
                        await database.UpdateAsync(localConf);
                    }
                    else
                    {
                        // If the local conf does not exist, we create it
                        var conf = new DeviceConfigurationShared
                        {
                            Id = serverConf.Id,
                            IsUserDeleted = serverConf.IsUserDeleted,
                            IsRecipientDeleted = serverConf.IsRecipientDeleted,
                            DeviceTag = serverConf.Tag,
                            Configuration = serverConf.Data,
                            Name = serverConf.Name,
                            UserId = serverConf.UserId,
                            RecipientId = serverConf.RecipientId,
                            Stamp = DateTime.UtcNow.ToString("o"),
                            SharedByToken = serverConf.SharedByCode,
                            SharedByFullname = serverConf.SharedByFullname,
                            SharedByEmail = serverConf.SharedByUsername,
                            SharedToToken = serverConf.SharedToCode,
                            SharedToFullname = serverConf.SharedToFullname,
                            SharedToEmail = serverConf.SharedToUsername,
                            Status = ConfigurationStatus.Done,
                        };
                        // New shared rows start as DONE with the server's Id and sharing codes.
                        await database.InsertAsync(conf);
                    }
                }

                // Same commit-then-null pattern as the personal merge, so only an exception
                // triggers the rollback below.
                transaction.Commit();
                transaction = null;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
        }

        private async Task<HttpClient> CreateAuthHttpClient()
        {
            // A failed refresh that yields null, or a response without a token, gives a null
            // access token.
            var tokenResponse = await authenticationService.RefreshAuthenitcationAsync();
            var accessToken = tokenResponse?.AccessToken;

            // The factory hands out a new client per call, so base address, timeout and header
            // apply to this instance only.
            HttpClient httpClient = httpClientFactory.CreateClient("auth");

            httpClient.BaseAddress = new Uri(options.AuthEndPoint);
            // A request slower than 10 seconds is cancelled and throws TaskCanceledException.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            // With no token the client is returned without an Authorization header.
            if (accessToken != null)
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            return httpClient;
        }

        private HttpClient CreateApiHttpClient()
        {
            HttpClient httpClient = httpClientFactory.CreateClient("api");

            // Relative paths resolve against ApiEndPoint by Uri rules, so a base without a
            // trailing slash has its last segment replaced.
            httpClient.BaseAddress = new Uri(options.ApiEndPoint);
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            return httpClient;
        }
    }

    /// <summary>
    /// Carries the user id and the mobile token that the configuration API requests send.
    /// </summary>
    public class CompConfigurationUser
    {
        public int Id { get; set; }
        public string MobileToken { get; set; }
        public string SharingCode { get; set; }
    }

    /// <summary>
    /// Both endpoints are passed to the Uri constructor, so each must be an absolute URI or
    /// creating a client throws.
    /// </summary>
    public class CompConfigurationServiceOptions
    {
        public string AuthEndPoint { get; set; }
        public string ApiEndPoint { get; set; }
    }

    public class LegacyConfigurationResult
    {
        /// <summary>
        /// Maps the snake_case JSON key; a missing key leaves the array null, which the merge
        /// treats as nothing to do.
        /// </summary>
        [JsonProperty("device_configurations")]
        public LegacyConfiguration[] DeviceConfigurations { get; set; }
    }

    public class LegacyConfiguration
    {
        /// <summary>
        /// Matched against local row Ids, which are stored with the server's value.
        /// </summary>
        public int Id { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Arrives as base64 binary and is replaced with JSON during the merge.
        /// </summary>
        public string Data { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        public int? OriginId { get; set; }
        public int? OriginUserId { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    public class LegacySharedConfigurationResult
    {
        /// <summary>
        /// Maps the snake_case JSON key; a missing key leaves the array null and the shared merge
        /// returns early.
        /// </summary>
        [JsonProperty("device_configurations_shared")]
        public LegacySharedConfiguration[] DeviceConfigurationsShared { get; set; }
    }

    public class LegacySharedConfiguration
    {
        public int Id { get; set; }
        public string Tag { get; set; }
        public string Data { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a push compares it to the current user id and a null never matches.
        /// </summary>
        public int? UserId { get; set; }
        public int? RecipientId { get; set; }
        public string Notes { get; set; }


        /// <summary>
        /// Stored locally as SharedToToken and later sent back as the code field of a shared push.
        /// </summary>
        public string SharedToCode { get; set; }
        public string SharedToUsername { get; set; }
        public string SharedToFullname { get; set; }

        /// <summary>
        /// Together with Id, selects which local shared row a server row updates.
        /// </summary>
        public string SharedByCode { get; set; }
        public string SharedByUsername { get; set; }
        public string SharedByFullname { get; set; }

        public bool IsUserDeleted { get; set; }
        public bool IsRecipientDeleted { get; set; }
    }

    public class UserInfoResult
    {
        /// <summary>
        /// The user data sits under Data in the user-info response.
        /// </summary>
        public UserInfo Data { get; set; }
    }

    public class UserInfo
    {
        public int Id { get; set; }
        public string Handle { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string SharingCode { get; set; }
        public string MobileToken { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    /// <summary>
    /// Values written to the status column: PENDING means not yet pushed, DONE means in sync, and
    /// ERROR means a push returned false.
    /// </summary>
    public static class ConfigurationStatus
    {
        public static string Pending { get { return "PENDING"; } }
        public static string Done { get { return "DONE"; } }
        public static string Error { get { return "ERROR"; } }
    }
}
