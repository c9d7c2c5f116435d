/*
 * Exposes GraphQL mutations that change devices, houses and shares in a shared Bliss2Store. Each
 * resolver pulls its services from the request's service provider and performs the store write
 * while holding the store lock. It releases the lock normally on success, or with `true` before
 * rethrowing on failure. Most mutations then call ApiService.Sync once the lock is released, and
 * the device mutations also call AwakeBleLoopAtDispose. House creation is the exception: it
 * registers the house through ApiService first and writes to the store only if that call succeeds.
 */
using GraphQL;
using GraphQL.Types;
using System;
using Bliss2.Model;
using Microsoft.Extensions.DependencyInjection;
using Velravo.WebApp;
using GarlaVia;
using System.Threading;

namespace Bliss2
{
    public class Bliss2Mutation : ObjectGraphType
    {
        public Bliss2Mutation()
        {
            // Updates one device. The result is the Device returned by the store, not the input
            // object.
            Field<DeviceType, Device>("updateDevice")
                .Argument<NonNullGraphType<DeviceInputType>>("device", null)
                .Argument<BooleanGraphType>("alreadySynched", null)
                .ResolveAsync(async context =>
            {
                var updateDevice = context.GetArgument<Device>("device", null);
                // If the client omits alreadySynched, it defaults to false.
                bool alreadySynched = context.GetArgument<bool>("alreadySynched", false);
                // The user context must be a GraphQLRequestContext; with any other type the `as`
                // cast yields null and this line throws.
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                var apiService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<ApiService>();
                var bleService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2BleService>();

                Device devices;
                try
                {
                    // Lock must come before the store call and Release right after it, so the lock
                    // is held only for the store write.
                    await store.Lock();
                    devices = await store.UpdateDevice(updateDevice, alreadySynched, context.CancellationToken);
                    store.Release();
                }
                catch
                {
                    // On any exception the lock is released with `true` and the exception is
                    // rethrown, so Sync and the BLE wake are skipped.
                    store.Release(true);
                    throw;
                }
                // Sync runs after the lock is released. If it throws, the store update has already
                // been applied and the error still reaches the client.
                await apiService.Sync();
                // Reached only after a successful store update and Sync.
                store.AwakeBleLoopAtDispose();
                return devices;
            });

            // Follows the same lock, write, release, sync and BLE wake sequence as updateDevice,
            // keyed by the device handle string.
            Field<StringGraphType, string>("deleteDevice")
                .Argument<NonNullGraphType<StringGraphType>>("deviceHandle", null)
                .ResolveAsync(async context =>
            {
                var deviceHandle = context.GetArgument<string>("deviceHandle", null);
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                var apiService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<ApiService>();

                string devices;
                try
                {
                    await store.Lock();
                    devices = await store.DeleteDevice(deviceHandle, context.CancellationToken);
                    store.Release();
                }
                catch
                {
                    store.Release(true);
                    throw;
                }
                await apiService.Sync();
                store.AwakeBleLoopAtDispose();
                return devices;
            });

            Field<StringGraphType, string>("createHouse")
                .Argument<NonNullGraphType<HouseCreateType>>("house", null)
                .ResolveAsync(async context =>
            {
                var house = context.GetArgument<BlissHouse>("house", null);
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                var apiService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<ApiService>();

                // The house is registered through ApiService before the store is touched. Only
                // Handle, Name and Timezone from the input are sent.
                var registeredHouse = await apiService.RegisterHouse(house.Handle, house.Name, house.Timezone, context.CancellationToken);
                // A failed registration returns null to the client without locking or changing the
                // store.
                if (registeredHouse.IsError) { return null; }
                
                string houses;
                try
                {
                    await store.Lock();
                    // The store receives the Data from the registration result, not the client's
                    // input object.
                    houses = await store.CreateHouse(registeredHouse.Data, context.CancellationToken);
                    store.Release();
                }
                catch
                {
                    store.Release(true);
                    throw;
                }
                // Unlike the other mutations, no Sync follows house creation.
                return houses;
            });

            // The houses payload is passed to the store as a single string argument, with no
            // parsing here.
            Field<StringGraphType, string>("updateHouses")
                .Argument<NonNullGraphType<StringGraphType>>("userHouses", null)
                .ResolveAsync(async context =>
            {
                string updateUserHouses = context.GetArgument<string>("userHouses", null);
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                var apiService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<ApiService>();

                string houses;
                try
                {
                    await store.Lock();
                    houses = await store.UpdateHouses(updateUserHouses, context.CancellationToken);
                    store.Release();
                }
                catch
                {
                    store.Release(true);
                    throw;
                }
                // Houses and shares are synced, but the BLE loop is not woken for them.
                await apiService.Sync();
                return houses;
            });

            Field<StringGraphType, string>("updateShares")
                .Argument<NonNullGraphType<StringGraphType>>("userShares", null)
                .ResolveAsync(async context =>
            {
                string updateUserShares = context.GetArgument<string>("userShares", null);
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                var apiService = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<ApiService>();

                string shares;
                try
                {
                    await store.Lock();
                    shares = await store.UpdateShares(updateUserShares, context.CancellationToken);
                    store.Release();
                }
                catch
                {
                    store.Release(true);
                    throw;
                }
                await apiService.Sync();
                return shares;
            });
        }
    }
}
