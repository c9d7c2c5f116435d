/*
 * Bound settings; EndPoint becomes the base address of API clients.
 */
namespace ToolboxNfc
{
    public class ApiServiceOptions
    {
        public string EndPoint { get; set; }

        public string MapsApiKey { get; set; }
    }
}
