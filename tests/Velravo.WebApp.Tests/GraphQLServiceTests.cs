/*
 * Tests GraphQLService end to end through the dispatcher. A JSON body with a query and variables
 * is sent to /_graph and executed against a one-field schema, and the JSON answer is parsed for
 * data and errors. The greet resolver reads a scoped Greeting from the request services carried in
 * the user context, which shows that resolvers see the dispatch scope.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Gluon;
using GraphQL;
using GraphQL.DataLoader;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Velravo.WebApp;
using Velravo.WebApp.Model;
using Xunit;

namespace Velravo.WebApp.Tests
{
    public class GraphQLServiceTests
    {
        public class Greeting
        {
            /// <summary>
            /// greet prefixes its answer with this text, giving "Hello Ann" for the name Ann.
            /// </summary>
            public string Text { get; set; } = "Hello";
        }

        public class GreetingQuery : ObjectGraphType
        {
            public GreetingQuery()
            {
                // name is non-null, so a query must supply it either inline or through a variable.
                Field<StringGraphType>("greet")
                    .Argument<NonNullGraphType<StringGraphType>>("name")
                    .Resolve(context =>
                    {
                        // The resolvers of the apps reach request services through the user context.
                        var greeting = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<Greeting>();
                        return greeting.Text + " " + context.GetArgument<string>("name");
                    });
            }
        }

        public class GreetingSchema : Schema
        {
            public GreetingSchema()
            {
                Query = new GreetingQuery();
            }
        }

        static async Task<JObject> Post(string body)
        {
            // Builds a container per call. It holds a database context over in-memory SQLite with
            // the WebAppModel entities, the GraphQL executer and data loader parts, and the
            // schema. The service is a singleton, while its handler and Greeting are created per
            // scope.
            var services = new ServiceCollection()
                .AddDatabaseContext(options => options.AddModel<WebAppModel>(model => model.ConfigureEntities()).UseSqlite("Filename=:memory:"))
                .AddSingleton<IDocumentExecuter, DocumentExecuter>()
                .AddSingleton<IDataLoaderContextAccessor, DataLoaderContextAccessor>()
                .AddSingleton<DataLoaderDocumentListener>()
                .AddSingleton<GreetingSchema>()
                .AddSingleton<GraphQLService<GreetingSchema>>()
                .AddScoped<GraphQLService<GreetingSchema>.GraphQLHandler>()
                .AddScoped<Greeting>()
                .BuildServiceProvider();
            var dispatcher = new DispatcherBuilder().AddHandler<GraphQLService<GreetingSchema>.GraphQLHandler>("/_graph").Build();

            using var scope = services.CreateScope();
            // The method is GET, but the query travels in the body stream.
            var res = await dispatcher.Dispatch("GET", "/_graph", new MemoryStream(Encoding.UTF8.GetBytes(body)), scope.ServiceProvider);
            return JObject.Parse(res.GetReasponseStreamAsString());
        }

        [Fact]
        public async Task AnswersQueryWithVariables()
        {
            var result = await Post("{\"query\":\"query($name: String!) { greet(name: $name) }\",\"variables\":{\"name\":\"Ann\"}}");

            // The $name variable binds to Ann, and a successful answer has no errors property.
            Assert.Equal("Hello Ann", (string)result["data"]["greet"]);
            Assert.Null(result["errors"]);
        }

        [Fact]
        public async Task BadQueryGivesErrors()
        {
            // The query asks for missing, a field the schema lacks, so the query is rejected.
            var result = await Post("{\"query\":\"{ greet(name: \\\"Ann\\\") missing }\"}");

            // A rejected query has no data property, and the first error names the unknown field.
            Assert.Null(result["data"]);
            Assert.Contains("missing", (string)result["errors"][0]["message"]);
        }
    }
}
