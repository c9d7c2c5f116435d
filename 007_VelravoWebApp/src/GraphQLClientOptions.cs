/*
 * Holds the endpoint URI string that GraphQLClient uses as its base address.
 */
namespace Velravo.WebApp
{
    public class GraphQLClientOptions
    {
        public string EndPoint { get; set; } = default!;
    }
}
