/*
 * Inserts commands into the database, where ToolboxNfcService.Execute later picks the highest-id
 * one whose status is Active.
 */
using System;
using System.Threading.Tasks;
using Gluon;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public class ToolboxNfcStore
    {
        private readonly DatabaseContext db;
        public ToolboxNfcStore(DatabaseContext db)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task InsertCommand(Command command)
        {
            await db.InsertAsync(command);
        }
    }
}
