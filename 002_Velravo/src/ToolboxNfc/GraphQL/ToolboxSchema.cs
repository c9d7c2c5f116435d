/*
 * Builds the toolbox GraphQL schema, taking its query and mutation root types from the service
 * provider, which must register both.
 */
using System;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using ToolboxNfc.Model;
using Velravo.WebApp;

namespace ToolboxNfc.GraphQL
{
    public class ToolboxSchema : Schema
    {
        public ToolboxSchema(IServiceProvider resolver) : base(resolver)
        {
            Query = resolver.GetRequiredService<ToolboxQuery>();
            Mutation = resolver.GetRequiredService<ToolboxMutation>();
        }
    }
}
