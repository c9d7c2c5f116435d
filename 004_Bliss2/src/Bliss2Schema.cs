/*
 * Builds the schema from Bliss2Query and Bliss2Mutation taken from the service provider, so both
 * must be registered there.
 */
using System;
using GraphQL;
using Microsoft.Extensions.DependencyInjection;
using Bliss2.Model;
using GarlaVia;

namespace Bliss2
{
    public class Bliss2Schema : GraphQL.Types.Schema
    {
        public Bliss2Schema(IServiceProvider resolver)
          : base(resolver)
        {
            Query = resolver.GetRequiredService<Bliss2Query>();
            Mutation = resolver.GetRequiredService<Bliss2Mutation>();
        }
    }
}
