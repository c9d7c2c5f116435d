/*
 * Base class for handlers that claim a request by its path, either by exact, case-sensitive
 * equality with Template or by a regular-expression match. Subclasses supply Handle.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public abstract class DispatchHandler : IDispatchHandler, IDispatchAction
    {
        private readonly bool isRegexp;

        protected DispatchHandler(string template, bool isRegexp = false)
        {
            Template = template ?? throw new ArgumentNullException(nameof(template));
            this.isRegexp = isRegexp;
        }

        public string Template { get; }

        public virtual bool Matches(DispatchRequest request)
        {
            if (isRegexp)
            {
                // Regex.IsMatch is not anchored: the template "/api" also matches "/v2/api/x"
                // unless it is written as "^/api$".
                return Regex.IsMatch(request.Path, Template);
            }
            else
                return request.Path == Template;
        }

        public abstract Task Handle(DispatchRequest req, DispatchResponse res);
    }
}
