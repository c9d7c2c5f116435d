/*
 * Collects handlers in the order they are added and builds a Dispatcher from them. A handler can
 * be given directly, as a delegate, or as an action type T that is resolved from the request's
 * services each time a matching request arrives.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class DispatcherBuilder
    {
        private readonly List<IDispatchHandler> handlers = new List<IDispatchHandler>();

        public DispatcherBuilder AddHandler(IDispatchHandler handler)
        {
            handlers.Add(handler);
            return this;
        }

        public DispatcherBuilder AddHandler(string template, Func<DispatchRequest, DispatchResponse, Task> handlerDelegate, bool isRegexp = false)
        {
            handlers.Add(new DelegateDispatchHandler(template, handlerDelegate, isRegexp));
            return this;
        }

        public DispatcherBuilder AddHandler<T>(string template, bool isRegexp = false)
            where T : IDispatchAction
        {
            handlers.Add(new TypeDispatchHandler<T>(template, isRegexp));
            return this;
        }

        public Dispatcher Build()
        {
            // The builder's own list is passed rather than a copy, so handlers added after Build
            // also reach the returned dispatcher.
            return new Dispatcher(handlers);
        }

        private class DelegateDispatchHandler : DispatchHandler
        {
            private readonly Func<DispatchRequest, DispatchResponse, Task> handlerDelegate;

            public DelegateDispatchHandler(string template, Func<DispatchRequest, DispatchResponse, Task> handlerDelegate, bool isRegexp)
                : base(template, isRegexp)
            {
                // A null delegate is rejected here, at registration, rather than when a request is
                // handled.
                this.handlerDelegate = handlerDelegate ?? throw new ArgumentNullException(nameof(handlerDelegate));
            }

            public override Task Handle(DispatchRequest req, DispatchResponse res)
            {
                return handlerDelegate(req, res);
            }

            public override string ToString()
            {
                return $"[{nameof(DelegateDispatchHandler)} {nameof(Template)} = {Template}]";
            }
        }

        private class TypeDispatchHandler<T> : DispatchHandler
            where T : IDispatchAction
        {
            public TypeDispatchHandler(string template, bool isRegexp)
                : base(template, isRegexp)
            {
            }

            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                // GetRequiredService throws when T is not registered with the request's service
                // provider, so each action type must be registered before requests arrive.
                await req.RequestServices.GetRequiredService<T>().Handle(req, res);
            }
        }
    }
}
