/*
 * Bundles a database context, API service, authentication service, logger and mapper. The
 * constructor checks them in field order and throws ArgumentNullException naming the first null
 * parameter, so a missing registration fails at construction rather than on first use.
 * ClientSyncLogic takes an instance as a required, non-null constructor argument.
 */
using System;
using AutoMapper;
using Velravo.WebApp;
using Gluon;
using Microsoft.Extensions.Logging;

namespace ToolboxNfc
{
    public class SyncToolboxStore
    {
        private readonly DatabaseContext db;
        private readonly ApiService apiService;
        private readonly AuthenticationService authenticationService;
        private readonly ILogger<SyncToolboxStore> logger;
        private readonly IMapper mapper;
        public SyncToolboxStore(
            DatabaseContext db,
            ApiService apiService,
            AuthenticationService authenticationService,
            ILogger<SyncToolboxStore> logger,
            IMapper mapper)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }
    }
}
