/*
 * Routes one request to the registered handlers in list order. Every handler whose Matches accepts
 * the request runs with the same request and response objects. If that handler delayed the
 * response, dispatch waits for SetComplete, and the first handler that leaves IsHandled true ends
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class Dispatcher
    {
        private readonly IList<IDispatchHandler> handlers;

        /// <exception cref="ArgumentNullException"></exception>
        public Dispatcher(IList<IDispatchHandler> handlers)
        {
            this.handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
        }

        /// <exception cref="ArgumentNullException"></exception>
        public async Task<DispatchResponse> Dispatch(string method, string path, Stream body, IServiceProvider serviceProvider)
        {
            if (path is null)
                throw new ArgumentNullException(nameof(path));
            if (serviceProvider is null)
                throw new ArgumentNullException(nameof(serviceProvider));

            var req = new DispatchRequest
            {
                Method = method,
                Path = path,
                Body = body,
                RequestServices = serviceProvider,
            };
            var res = new DispatchResponse();

            foreach (var handler in handlers)
            {
                if (handler.Matches(req))
                {
                    await handler.Handle(req, res);
                    // The flag is checked before touching DelayTask, because reading DelayTask
                    // would itself create a completion source that nothing completes, and the
                    // await would never finish.
                    if (res.IsDelayed)
                    {
                        await res.DelayTask;
                    }

                    if (res.IsHandled)
                    {
                        return res;
                    }
                }
            }

            // Null means that no handler marked the response handled, including when none matched.
            return null;
        }
    }
}
