/*
 * Turns a request for one of the custom grants into a form POST, and returns a TokenResponse both
 * for an HTTP reply and for a failure to send. Grant values are read from the caller's request and
 * written into a clone, and the clone is handed to the internal sender.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using IdentityModel;
using IdentityModel.Client;

namespace Velravo.WebApp
{
    /// <summary>
    /// Posts the custom velravo:token:* grants to a token endpoint. Each overload adds its
    /// grant-specific form fields and then shares one sender.
    /// </summary>
    public static class HttpClientTokenRequestExtensions
    {
        public static async Task<TokenResponse> RequestTokenAsync(this HttpMessageInvoker client, VelravoIdGoogleTokenRequest request, CancellationToken cancellationToken = default)
        {
            // Fields are added to a clone, so the caller's request object does not collect extra
            // parameters and can be sent again.
            var clone = request.Clone();
        
            // AddRequired rejects a missing value, while AddOptional below simply leaves scope out
            // when it is empty.
            clone.Parameters.AddRequired(OidcConstants.TokenRequest.GrantType, request.GrantType);
            clone.Parameters.AddRequired("identity_token", request.IdentityToken);
            clone.Parameters.AddOptional(OidcConstants.TokenRequest.Scope, request.Scope);

            return await client.RequestTokenAsync(clone, cancellationToken).ConfigureAwait(false);
        }
        
        public static async Task<TokenResponse> RequestTokenAsync(this HttpMessageInvoker client, VelravoIdAppleTokenRequest request, CancellationToken cancellationToken = default)
        {
            var clone = request.Clone();
        
            clone.Parameters.AddRequired(OidcConstants.TokenRequest.GrantType, request.GrantType);
            clone.Parameters.AddRequired("identity_token", request.IdentityToken);
            clone.Parameters.AddOptional(OidcConstants.TokenRequest.Scope, request.Scope);
            // The names are optional, so an Apple sign-in without name data sends only the token
            // and the scope.
            clone.Parameters.AddOptional("given_name", request.GivenName);
            clone.Parameters.AddOptional("family_name", request.FamilyName);

            return await client.RequestTokenAsync(clone, cancellationToken).ConfigureAwait(false);
        }
        
        public static async Task<TokenResponse> RequestTokenAsync(this HttpMessageInvoker client, VelravoIdFacebookTokenRequest request, CancellationToken cancellationToken = default)
        {
            var clone = request.Clone();
        
            clone.Parameters.AddRequired(OidcConstants.TokenRequest.GrantType, request.GrantType);
            // The Facebook grant sends an access token under "access_token" instead of an identity
            // token.
            clone.Parameters.AddRequired("access_token", request.AccessToken);
            clone.Parameters.AddOptional(OidcConstants.TokenRequest.Scope, request.Scope);

            return await client.RequestTokenAsync(clone, cancellationToken).ConfigureAwait(false);
        }

        internal static async Task<TokenResponse> RequestTokenAsync(this HttpMessageInvoker client, ProtocolRequest request, CancellationToken cancellationToken = default)
        {
            // Prepare turns the accumulated Parameters into the request content, so it has to run
            // after the overloads have added their fields.
            request.Prepare();
            request.Method = HttpMethod.Post;

            HttpResponseMessage response;

            try
            {
                response = await client.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                // A network or other send exception is turned into an error TokenResponse, so
                // callers check IsError instead of catching.
                return ProtocolResponse.FromException<TokenResponse>(ex);
            }

            return await ProtocolResponse.FromHttpResponseAsync<TokenResponse>(response).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
