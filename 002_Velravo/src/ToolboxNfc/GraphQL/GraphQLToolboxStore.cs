/*
 * Stores device configurations and configurations shared between users in the local database, and
 * keeps them in step with a remote configuration service. Save and share first retrieve remote
 * configurations. Each write then runs in its own transaction on the shared connection, sets the
 * row's status to Pending and commits. Once committed, it pushes local configurations to the
 * remote service. Failures of either remote call are logged and swallowed, so they never undo a
 * local write. Shared rows are sorted into sent and received by comparing the stored recipient
 * email with the email from a refreshed authentication.
 */
using GraphQL.Types;
using Gluon;
using Gluon.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ToolboxNfc.Model;
using Velravo.WebApp;

namespace ToolboxNfc.GraphQL
{
    public class GraphQLToolboxStore
    {
        public DatabaseContext db;
        readonly ApiService apiService;
        readonly AuthenticationService authenticationService;
        readonly CompConfigurationService compConfigurationService;

        /// <summary>
        /// Every dependency is required; a null one throws ArgumentNullException here rather than
        /// failing later inside a query.
        /// </summary>
        public GraphQLToolboxStore(
            DatabaseContext db,
            ApiService apiService,
            AuthenticationService authenticationService,
            CompConfigurationService compConfigurationService
            )
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.compConfigurationService = compConfigurationService ?? throw new ArgumentNullException(nameof(compConfigurationService));
        }

        public async Task<Command> GetCommand(int id, CancellationToken cancellationToken)
        {
            // The id is bound as parameter {0}. SingleOrDefault gives null when no command has
            // that id and throws if more than one row matches.
            return (await db.ExecuteQueryAsync<Command>(@"
                SELECT C.*
                FROM commands C
                WHERE id = {0}
            ", cancellationToken, id)).SingleOrDefault();
        }

        public async Task<IList<DeviceConfiguration>> GetSavedConfigurations(CancellationToken cancellationToken)
        {
            // Rows flagged is_deleted are left out, so soft-deleted configurations disappear from
            // this list but stay in the table.
            return (await db.ExecuteQueryAsync<DeviceConfiguration>(@"
                SELECT
                    DC.id,
                    DC.name,
                    DC.device_tag,
                    DC.configuration,
                    DC.stamp,
                    DC.status
                FROM device_configuration DC
                WHERE NOT is_deleted
            ", cancellationToken)).AsList();
        }

        public async Task<IList<DeviceConfigurationShared>> GetSharedConfigurations(CancellationToken cancellationToken)
        {
            // If authentication yields no result, userEmail is null and no row can count as
            // received, so every row is judged by the sender's deletion flag.
            var authResult = await authenticationService.RefreshAuthenitcationAsync();
            var userEmail = authResult?.Email;
            // is_received compares the recipient email with the current user's email in upper
            // case, so the match ignores letter case. The filter hides a row from each side
            // separately: the sender's deletion flag applies to rows this user did not receive,
            // and the recipient's flag applies to rows they did receive.
            return (await db.ExecuteQueryAsync<DeviceConfigurationShared>(@"
                SELECT
                    DCS.id,
                    DCS.user_id,
                    DCS.recipient_id,
                    DCS.device_tag,
                    DCS.name,
                    DCS.configuration,
                    DCS.notes,
                    DCS.stamp,
                    DCS.shared_by_email,
                    DCS.shared_by_fullname,
                    DCS.shared_by_token,
                    DCS.shared_to_email,
                    DCS.shared_to_fullname,
                    DCS.shared_to_token,
                    DCS.status,
                    (DCS.shared_to_email IS NOT NULL AND upper(DCS.shared_to_email) = upper({0})) as is_received
                FROM device_configuration_shared DCS
                WHERE (
                        (NOT is_user_deleted AND NOT is_received)
                        OR
                        (NOT is_recipient_deleted AND is_received)
                    )
            ", cancellationToken, userEmail)).AsList();
        }

        public async Task<DeviceConfiguration> SaveConfiguration(DeviceConfiguration configuration, CancellationToken cancellationToken)
        {
            var error = false;

            // This runs before the transaction opens, so retrieved rows are already in the table
            // when the next id is computed below.
            await TryRetrieveConfigurations();

            // If anything throws before the commit, the finally block sees a non-null transaction,
            // rolls it back and sets error, and the exception then propagates to the caller.
            var transaction = db.Connection.BeginTransaction();
            try
            {
                DeviceConfiguration oldConfiguration = null;

                // A new configuration gets one more than the highest existing id. An empty table
                // gives COALESCE 0 and id 1, and a highest id of 41 gives 42. The scalar is
                // unboxed as long before it is narrowed to int.
                if (!configuration.Id.HasValue)
                {
                    var maxId = (long)await db.ExecuteScalarAsync("SELECT COALESCE(MAX(id),0) FROM device_configuration");
                    configuration.Id = (int)maxId + 1;
                }
                else
                {
                    // When no row has the supplied id, LoadAsync leaves oldConfiguration null, and
                    // the configuration is inserted with that id instead of updated.
                    oldConfiguration = await db.LoadAsync<DeviceConfiguration>(configuration.Id);
                }

                // The "o" format writes a round-trip ISO 8601 local time with its offset. The
                // status is reset to Pending on every save.
                configuration.Stamp = DateTime.Now.ToString("o");
                configuration.Status = ConfigurationStatus.Pending;

                if (oldConfiguration == null)
                    await db.InsertAsync(configuration);
                else
                    await db.UpdateAsync(configuration);

                // Clearing the variable after the commit stops the finally block from rolling
                // back, and it keeps a later push failure from touching the committed row.
                transaction.Commit();
                transaction = null;

                await TryPushLocalConfigurations();
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                    error = true;
                }
            }

            return error ? null : configuration;
        }

        public async Task<DeviceConfigurationShared> ShareConfiguration(DeviceConfigurationShared configuration, CompConfigurationService compService, CancellationToken cancellationToken)
        {
            var error = false;

            // User info is fetched from the passed-in service, not from the store's own field, and
            // before any transaction. Its id and sharing code stamp the row as sent by this user.
            var userInfo = await compService.GetUserInfo();
            var userSharingCode = userInfo.SharingCode;

            await TryRetrieveConfigurations();

            var transaction = db.Connection.BeginTransaction();
            try
            {
                // Shared rows always get a fresh id from the same max-plus-one rule, even if the
                // input carried one.
                var maxId = (long)await db.ExecuteScalarAsync("SELECT COALESCE(MAX(id),0) FROM device_configuration_shared");
                configuration.Id = (int)maxId + 1;

                configuration.UserId = userInfo.Id;
                configuration.SharedByToken = userSharingCode;
                configuration.Stamp = DateTime.Now.ToString("o");
                configuration.Status = ConfigurationStatus.Pending;

                await db.InsertAsync(configuration);

                transaction.Commit();
                transaction = null;

                await TryPushLocalConfigurations();
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                    error = true;
                }
            }

            return error ? null : configuration;
        }

        public async Task<bool> DeleteSavedConfiguration(DeviceConfiguration deleteConfiguration, CancellationToken cancellationToken)
        {
            var error = false;

            var transaction = db.Connection.BeginTransaction();
            try
            {
                // When no row matches, nothing is committed, the finally block rolls back and sets
                // error, and the method returns false. Otherwise the row is only flagged IsDeleted
                // and kept.
                var configuration = await db.LoadAsync<DeviceConfiguration>(deleteConfiguration, cancellationToken);

                if (configuration != null)
                {
                    configuration.IsDeleted = true;
                    configuration.Status = ConfigurationStatus.Pending;

                    await db.UpdateAsync(configuration);

                    transaction.Commit();
                    transaction = null;

                    await TryPushLocalConfigurations();
                }
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                    error = true;
                }
            }

            return !error;
        }

        public async Task<bool> DeleteSharedConfiguration(DeviceConfigurationShared deleteConfiguration, CancellationToken cancellationToken)
        {
            var authResult = await authenticationService.RefreshAuthenitcationAsync();
            var userEmail = authResult?.Email;
            var error = false;

            var transaction = db.Connection.BeginTransaction();
            try
            {
                var configuration = await db.LoadAsync<DeviceConfigurationShared>(deleteConfiguration, cancellationToken);

                if (configuration != null)
                {
                    // A case-insensitive match between the recipient email and the current user's
                    // email marks the row deleted for the recipient only. Any other caller, or a
                    // missing email on either side, marks it deleted for the sender, which fits
                    // the two-sided filter in GetSharedConfigurations.
                    if (configuration.SharedToEmail != null && userEmail != null && configuration.SharedToEmail.ToUpperInvariant() == userEmail.ToUpperInvariant())
                        configuration.IsRecipientDeleted = true;
                    else
                        configuration.IsUserDeleted = true;
                    configuration.Status = ConfigurationStatus.Pending;

                    await db.UpdateAsync(configuration);

                    transaction.Commit();
                    transaction = null;

                    await TryPushLocalConfigurations();
                }
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                    error = true;
                }
            }

            return !error;
        }

        /// <summary>
        /// The returned flag reports whether retrieval succeeded; the exception's full text goes to
        /// standard error instead of reaching the caller.
        /// </summary>
        async Task<bool> TryRetrieveConfigurations()
        {
            try
            {
                await compConfigurationService.RetrieveConfigurations();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error while retrieving configurations from legacy server: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// As with retrieval, push failures are logged to standard error and reported only through
        /// the returned flag.
        /// </summary>
        async Task<bool> TryPushLocalConfigurations()
        {
            try
            {
                await compConfigurationService.PushLocalConfigurations();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error while pushing local configurations to legacy server: {0}", ex.ToString());
                return false;
            }

            return true;
        }
    }
}
