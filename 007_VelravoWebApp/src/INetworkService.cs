/*
 * Contract exposing one synchronous network reachability check.
 */
namespace Velravo.WebApp
{
    public interface INetworkService
    {
        bool IsNetworkReachable();
    }
}
