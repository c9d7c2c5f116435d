/*
 * Looks up plants and devices by handle, passing each call straight to CommonDatabase and
 * returning its result.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia
{
    public class PlantStore : IPlantStore
    {
        private readonly CommonDatabase db;

        /// <summary>
        /// A null database is rejected here, so neither lookup runs without one.
        /// </summary>
        public PlantStore(CommonDatabase db)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<IPlant> GetPlant(string handle)
        {
            return await db.LoadPlant(handle);
        }

        public async Task<IDevice> GetDevice(string handle)
        {
            return await db.LoadDevice(handle);
        }
    }
}
