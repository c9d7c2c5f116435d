/*
 * Declares async request handling, and a handler variant that reports whether it accepts a
 * request.
 */
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public interface IDispatchAction
    {        
        Task Handle(DispatchRequest req, DispatchResponse res);
    }

    public interface IDispatchHandler : IDispatchAction
    {
        bool Matches(DispatchRequest request);
    }
}
