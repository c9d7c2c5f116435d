/*
 * Two data-only response shapes: one with a handle and a connection flag, one with only the flag.
 */
using GarlaVia;

namespace ToolboxNfc
{
    public class ApiServiceRegisterBlissResponse
    {
        public string Handle { get; set; }

        public bool IsConnected { get; set; }
    }

    public class ApiServiceCheckBlissConnectionResponse
    {
        public bool IsConnected { get; set; }
    }
}
