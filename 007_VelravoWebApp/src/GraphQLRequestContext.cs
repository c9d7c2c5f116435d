/*
 * GraphQL user context: a key-value dictionary that also carries the request's service provider.
 * GraphQLService creates one for each execution.
 */
using System;
using System.Collections.Generic;

namespace Velravo.WebApp
{
    public class GraphQLRequestContext : Dictionary<string, object>
    {
        public GraphQLRequestContext(IServiceProvider requestServices)
        {
            RequestServices = requestServices;
        }

        public IServiceProvider RequestServices { get; }
    }
}
