/*
 * Runs GraphQL queries against one schema on the server side and returns the result as JSON text.
 * Execute takes the executer and the data-loader listener from the request's services. It runs the
 * query with parsed variables and a per-request context, prints any errors to the console and
 * serializes the whole result. The nested GraphQLHandler is the dispatch action that reads query
 * and variables from the request body and replies with that JSON.
 */
using Gluon;
using GraphQL;
using GraphQL.DataLoader;
using GraphQL.Execution;
using GraphQL.NewtonsoftJson;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class GraphQLService<TSchema>
        where TSchema : class, ISchema
    {
        private readonly TSchema schema;

        /// <summary>
        /// One serializer is shared by all instances, and ExposeExceptionDetails puts exception
        /// details into the serialized error entries.
        /// </summary>
        private static readonly GraphQLSerializer serializer = new GraphQLSerializer(new ErrorInfoProvider(new ErrorInfoProviderOptions { ExposeExceptionDetails = true }));

        public GraphQLService(TSchema schema)
        {
            this.schema = schema ?? throw new ArgumentNullException(nameof(schema));
        }

        public async Task<string> Execute(DispatchRequest req, string query, JObject variables)
        {
            var db = req.RequestServices.GetRequiredService<DatabaseContext>();
            var executer = req.RequestServices.GetRequiredService<IDocumentExecuter>();
            var listener = req.RequestServices.GetRequiredService<DataLoaderDocumentListener>();

            var result = await executer.ExecuteAsync(options =>
            {
                options.Schema = schema;
                options.Query = query;
                // A missing variables object yields null Inputs rather than an empty set.
                options.Variables = variables != null ? serializer.ReadNode<Inputs>(variables) : null;
                options.UserContext = new GraphQLRequestContext(req.RequestServices);
                // The listener lets data loaders queued by resolvers be dispatched during
                // execution.
                options.Listeners.Add(listener);
            });

            if (result.Errors?.Count > 0)
            {
                foreach (var error in result.Errors)
                {
                    Console.WriteLine(error);
                }
            }

            // The GraphQL serializer writes the result as {"data": ...} and {"errors": [...]}.
            return serializer.Serialize(result);
        }

        public class GraphQLHandler : DispatchAction
        {
            public override async System.Threading.Tasks.Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var graphqlService = req.RequestServices.GetRequiredService<GraphQLService<TSchema>>();
                var data = Deserialize(req);
                var result = await graphqlService.Execute(req, (string)data["query"], (JObject)data["variables"]);

                // Wrapping the string in JsonLiteral makes Ok write the already-serialized result
                // raw instead of as a quoted string.
                await Ok(res, new JsonLiteral(result));
            }
        }
    }
}
