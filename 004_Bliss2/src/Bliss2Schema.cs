using GraphQL;
using Bliss2.Model;
using GarlaVia;

namespace Bliss2
{
    /// <summary>
    /// Schema that binds the query and mutation roots.
    /// </summary>
    public class Bliss2Schema : GraphQL.Types.Schema
    {
        public Bliss2Schema(IDependencyResolver resolver)
          : base(resolver)
        {
            // Both roots come from the resolver, so they must be registered with it.
            Query = resolver.Resolve<Bliss2Query>();
            Mutation = resolver.Resolve<Bliss2Mutation>();
        }
    }
}
