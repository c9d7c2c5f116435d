/*
 * Declares the client application name and build number that API request bodies carry.
 */
namespace GarlaVia.Mobile
{
    public interface IApiRequest
    {
        string ClientApplication { get; set; }

        int ClientBuild { get; set; }
    }
}
