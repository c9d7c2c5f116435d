/*
 * Subclasses GarlaVia's ApiService and its options type without adding behaviour, so Bliss2 can
 * register them as its own types.
 */
using System.Net.Http;
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;

namespace Bliss2
{
    public class FinderApiService : GarlaVia.ApiService
    {
        public FinderApiService(CommonDatabase db, IHttpClientFactory httpClientFactory, IOptions<FinderApiServiceOptions> options) : base(db, httpClientFactory, options)
        {
        }
    }

    public class FinderApiServiceOptions : GarlaVia.ApiServiceOptions
    {
        public FinderApiServiceOptions()
        {
        }
    }
}
