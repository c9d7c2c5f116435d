/*
 * Finds the NFC serializer for a tag by asking CheckTag of every DeviceNfcSerializer registered in
 * the service provider.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace GarlaVia
{
public class DeviceNfcSerializerFactory
{
    private readonly IServiceProvider serviceProvider;

    public DeviceNfcSerializerFactory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    public DeviceNfcSerializer GetSerializer(string tag)
    {
        // No match gives null; more than one match makes SingleOrDefault throw.
        return serviceProvider.GetServices<DeviceNfcSerializer>().Where(x => x.CheckTag(tag)).SingleOrDefault();
    }
}

}
