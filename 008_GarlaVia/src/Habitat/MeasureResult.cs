/*
 * Holds the outcome of one measurement test: its ids, owning user and plant, start and end times,
 * description, per-event results, merged device entries and commands.
 */
using System;
using System.Collections.Generic;

namespace GarlaVia.Habitat
{
    public class MeasureResult
    {
        public Guid TestId { get; set; }

        public int UserId { get; set; }

        public Guid PlantHandle { get; set; }

        public long Start { get; set; }

        public long End { get; set; }

        public string Description { get; set; }

        public IList<MeasureResultEvent> Events { get; set; }

        public IList<MeasureEventDevice> Devices { get; set; }

        public IList<Command> Commands { get; set; }
    }
}
