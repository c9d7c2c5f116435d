/*
 * Wraps the database's async query so callers get the mapped rows as an indexable list rather than
 * the raw query result.
 */
using Gluon;
using Gluon.Extensions;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GarlaVia
{
    public static class DatabaseContextExtensions
    {
        /// <summary>
        /// The query text and every value in args go unchanged to ExecuteQueryAsync.
        /// </summary>
        public static async Task<IList<T>> QueryAsync<T>(this DatabaseContext db, string query, params object[] args)
            where T : class, new()
        {
            return (await db.ExecuteQueryAsync<T>(query, args)).AsList();
        }
    }
}
