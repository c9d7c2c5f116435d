/*
 * Empty class with no members; an instance carries no data.
 */
namespace Toolbox
{
    public class SyncPayload
    {
        
    }
}
