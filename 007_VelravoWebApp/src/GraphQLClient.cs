/*
 * Sends GraphQL queries over HTTP to the configured endpoint and maps the outcome to a
 * GraphQLResponse. ExecuteGraphQL gets a client from CreateHttpClient, which refreshes
 * authentication and adds a bearer token when one is available, then posts the query and variables
 * as JSON. A successful status is parsed into the response. A failing status or an exception is
 * logged and turned into an error response with no error type.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class GraphQLClient
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly AuthenticationService authenticationService;
        private readonly ILogger<GraphQLClient> logger;
        private readonly GraphQLClientOptions options;

        public GraphQLClient(IHttpClientFactory httpClientFactory, AuthenticationService authenticationService, ILogger<GraphQLClient> logger, IOptions<GraphQLClientOptions> options)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger;
        }

        public async Task<GraphQLResponse<TGraphQLResponseData>> ExecuteGraphQL<TGraphQLResponseData>(string query, Dictionary<string, object> variables)
        {
            // CreateHttpClient runs outside the try block, so exceptions from the authentication
            // refresh or an invalid EndPoint reach the caller instead of becoming an error
            // response.
            var client = await CreateHttpClient();
            if (client == null)
            {
                return GraphQLResponse<TGraphQLResponseData>.ErrorResponse("UNAUTHORIZED");
            }

            try
            {
                // The anonymous object's member names give the JSON keys query and variables
                // directly.
                var body = JsonConvert.SerializeObject(new
                {
                    query,
                    variables,
                });

                var requestContent = new StringContent(body, Encoding.UTF8, "application/json");
                // An empty relative URI posts to BaseAddress itself.
                var res = await client.PostAsync("", requestContent);
                if (res.IsSuccessStatusCode)
                {
                    var response = GraphQLResponse<TGraphQLResponseData>.ReadFrom(await res.Content.ReadAsStreamAsync());

                    return response;
                }
                else
                {
                    logger.LogError("GraphQLClient error: {StatusCode}", res.StatusCode);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error during GraphQL call");
            }

            return GraphQLResponse<TGraphQLResponseData>.ErrorResponse();
        }

        public async Task<HttpClient> CreateHttpClient()
        {
            // A null refresh result leaves accessToken null, and the request then goes out without
            // an Authorization header.
            var accessToken = (await authenticationService.RefreshAuthenitcationAsync())?.AccessToken;

            var client = httpClientFactory.CreateClient("graphql");
            client.BaseAddress = new Uri(options.EndPoint);
            // Each call sets up the named "graphql" client again, with the base address from
            // options and a 10-second timeout. When the timeout expires the post throws, and the
            // catch block logs it as an unexpected error.
            client.Timeout = TimeSpan.FromSeconds(10);
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            return client;
        }
    }
}
