/*
 * An AutoMapper profile; its empty constructor registers no type maps.
 */
using AutoMapper;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public class SyncProfile : Profile
    {
        public SyncProfile()
        {
        }
    }
}
