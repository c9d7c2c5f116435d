/*
 * Groups every received copy of one event by the hardware address that reported it. AddEvent keeps
 * a private dictionary in step with the public Items list, so each address gets one item. Each
 * call appends that copy's timestamp and Rssi to the item.
 */
using System.Collections.Generic;

namespace GarlaVia.Habitat
{
    public class MeasureResultEvent
    {
        /// <summary>
        /// Index into Items by HwAddress; it is only updated through AddEvent.
        /// </summary>
        private readonly Dictionary<string, MeasureResultEventItem> items;

        public string HwAddress { get; set; }

        public string DeviceHandle { get; set; }

        public string Channel1Status { get; set; }

        public string Channel2Status { get; set; }

        public string Button1Status { get; set; }

        public string Button2Status { get; set; }

        public string Button3Status { get; set; } // VB Started

        public string Button4Status { get; set; } // VB Stopped

        // Smart Dimmer 300
        public int? Brightness { get; set; }

        public long Timestamp { get; set; }

        public bool IsCommand { get; set; }

        public bool IsSignatureValid { get; set; }

        public int Counter { get; set; }

        public byte[] Data { get; set; }

        public string CommandRecipientKey { get; set; }

        public IList<MeasureResultEventItem> Items { get; set; }

        public bool IsNoise { get; set; }

        public bool Is1YP2ScenarioConfigured { get; set; }

        public MeasureResultEvent()
        {
            items = new Dictionary<string, MeasureResultEventItem>();
            Items = new List<MeasureResultEventItem>();
        }

        public void AddEvent(MeasureEvent measureEvent)
        {
            // The first event from an address creates its item, and IsRepeater is taken from that
            // first event only. For example, events from A, B, A give Items [A with two copies, B
            // with one]. A null HwAddress makes the dictionary lookup throw.
            if (!items.TryGetValue(measureEvent.HwAddress, out MeasureResultEventItem item))
            {
                item = new MeasureResultEventItem
                {
                    HwAddress = measureEvent.HwAddress,
                    IsRepeater = measureEvent.IsRepeater,
                };
                items[measureEvent.HwAddress] = item;
                Items.Add(item);
            }

            var copy = new MeasureResultEventCopy
            {
                Timestamp = measureEvent.Timestamp,
                Rssi = measureEvent.Rssi
            };
            item.Copies.Add(copy);
        }
    }
}
