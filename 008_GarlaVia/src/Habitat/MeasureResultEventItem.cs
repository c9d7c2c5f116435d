/*
 * Lists every copy of an event received under one hardware address; Copies starts empty so callers
 * can append directly.
 */
using System.Collections.Generic;

namespace GarlaVia.Habitat
{
    public class MeasureResultEventItem
    {
        public string HwAddress { get; set; }

        public bool IsRepeater { get; set; }

        public IList<MeasureResultEventCopy> Copies { get; set; }

        public MeasureResultEventItem()
        {
            Copies = new List<MeasureResultEventCopy>();
        }
    }
}
