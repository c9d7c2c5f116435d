using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using GarlaVia.Habitat;
using Microsoft.Extensions.Options;

namespace GarlaVia
{
    /// <summary>
    /// Endpoint of the GarlaVia REST API.
    /// </summary>
    public class ApiServiceOptions
    {
        public string EndPoint { get; set; }
    }

    /// <summary>
    /// Result of a GarlaVia REST call: the data, or the error code (the HTTP status when the
    /// server gives none).
    /// </summary>
    public class ApiResult<T>
    {
        public bool IsOk { get; set; }
        public bool IsError => !IsOk;
        public string ErrorCode { get; set; }
        public T Data { get; set; }

        public static ApiResult<T> Ok(T data) => new ApiResult<T> { IsOk = true, Data = data };

        public static ApiResult<T> Error(string errorCode) => new ApiResult<T> { IsOk = false, ErrorCode = errorCode };
    }

    /// <summary>
    /// The firmware the server offers for a device: its version and where to download it.
    /// </summary>
    public class FirmwareUpdateData
    {
        public int FirmwareVersion { get; set; }
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// GarlaVia REST client. Requests carry the mobile token of the local configuration, when
    /// there is one.
    /// </summary>
    public class ApiService
    {
        private readonly CommonDatabase db;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ApiServiceOptions options;

        public ApiService(CommonDatabase db, IHttpClientFactory httpClientFactory, IOptions<ApiServiceOptions> options)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Asks which firmware the server has for a device (by tag and serial number or handle),
        /// given the version it runs (0 when unknown).
        /// </summary>
        public async Task<ApiResult<FirmwareUpdateData>> CheckFirmwareUpdate(string tag, string serialOrHandle, int currentVersion)
        {
            var client = await CreateHttpClient(options.EndPoint);
            var uri = $"_api/firmware/{Uri.EscapeDataString(tag)}/{Uri.EscapeDataString(serialOrHandle)}?version={currentVersion}";
            var response = await client.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                return ApiResult<FirmwareUpdateData>.Error(((int)response.StatusCode).ToString());
            }

            return ApiResult<FirmwareUpdateData>.Ok(await response.ReceiveJsonAsync<FirmwareUpdateData>());
        }

        public async Task<ApiResult<byte[]>> DownloadFirmwareUpdate(string url)
        {
            var client = await CreateHttpClient(options.EndPoint);
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return ApiResult<byte[]>.Error(((int)response.StatusCode).ToString());
            }

            return ApiResult<byte[]>.Ok(await response.Content.ReadAsByteArrayAsync());
        }

        public async Task PostToTestServer(Measure measure)
        {
            var client = await CreateHttpClient(options.EndPoint);
            var response = await client.PostJsonAsync(new Uri("_api/habitat/measures", UriKind.Relative), measure);
            response.EnsureSuccessStatusCode();
        }

        private async Task<HttpClient> CreateHttpClient(string endPoint)
        {
            var client = httpClientFactory.CreateClient(nameof(ApiService));
            client.BaseAddress = new Uri(endPoint);

            var token = (await db.LoadConfiguration()).MobileToken;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }
    }
}
