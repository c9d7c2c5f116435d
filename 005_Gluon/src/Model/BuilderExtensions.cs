/*
 * Attaches a shared JsonObjectAdapter for type T to a property builder, choosing the instance that
 * keeps declared member names or, when useCamelCaseSerializer is true, the camel-case one.
 */
using Newtonsoft.Json;

namespace Gluon.Model
{
    public static class BuilderExtensions
    {
        public static MetaPropertyBuilder HasJsonObjectAdapter<T>(this MetaPropertyBuilder builder, bool useCamelCaseSerializer = false)
        {
            if (builder == null)
            {
                throw new System.ArgumentNullException(nameof(builder));
            }

            var adapter = useCamelCaseSerializer ? JsonObjectAdapter<T>.InstanceCamelCase : JsonObjectAdapter<T>.Instance;

            return builder.HasAdapter(adapter);
        }

    }
}
