using GraphQL;
using GraphQL.Types;
using ToolboxNfc.Model;
using Velravo.WebApp;

namespace ToolboxNfc.GraphQL
{
    public class ToolboxSchema : Schema
    {
        public ToolboxSchema(IDependencyResolver resolver) : base(resolver)
        {
            Query = resolver.Resolve<ToolboxQuery>();
            Mutation = resolver.Resolve<ToolboxMutation>();
        }
    }
}
