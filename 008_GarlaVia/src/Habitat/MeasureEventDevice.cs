/*
 * Builds one device entry for a measurement result, either from a single received event plus its
 * optional plant device, or by merging two entries with operator +. The event constructor chooses
 * the hardware address by the repeater flag. Only for non-repeaters does it also fill Address, Tag
 * and the decoded firmware version. Merging keeps the left operand's identity, unions addresses
 * and virtual buttons, ORs the role flags and prefers non-blank text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GarlaVia.Habitat
{
    public class MeasureEventDevice
    {
        public string Handle { get; set; }

        public string Tag { get; set; }

        // Addresses in string (hex) format
        public IList<string> HwAddresses { get; set; }

        public int? FirmwareVersion { get; set; }

        public bool IsRepeater { get; set; }

        public bool IsMobileApp { get; set; }

        public bool IsGateway { get; set; }

        public string Name { get; set; }

        public string Configuration { get; set; }

        public IList<MeasureVirtualButton> VirtualButtons { get; set; }

        /// <summary>
        /// Left out of JSON; the private setter means only the event constructor and operator +
        /// assign it, and repeaters leave it null.
        /// </summary>
        [JsonIgnore]
        public string Address { get; private set; }

        /// <summary>
        /// Starts with empty lists so AddVirtualButton and operator + can enumerate them without
        /// null checks.
        /// </summary>
        public MeasureEventDevice()
        {
            HwAddresses = new List<string>();
            VirtualButtons = new List<MeasureVirtualButton>();
        }

        public MeasureEventDevice(MeasureEvent measureEvent, PlantDevice device, byte[] decodedData, bool isRepeater)
        {
            Handle = device?.Handle;
            HwAddresses = new List<string>
            {
                isRepeater ? measureEvent.HwAddress : measureEvent.DeviceAddress
            };
            IsRepeater = isRepeater;
            Name = device?.Name;
            Configuration = device?.Configuration;

            if (IsRepeater)
            {
                Tag = "R";
            }
            else
            {
                Address = measureEvent.DeviceAddress;
                Tag = measureEvent.DeviceTag;

                // Firmware version and the mobile-app flag come only from a decoded payload; a
                // command event with no tag counts as sent from the mobile app.
                if (decodedData != null)
                {
                    FirmwareVersion = BleDeviceSupport.GetDeviceFirmwareVersion(Tag, decodedData);
                    IsMobileApp = Tag == null && measureEvent.IsCommand;
                }
            }

            VirtualButtons = new List<MeasureVirtualButton>();
        }

        public void AddVirtualButton(PlantVirtualButton vb)
        {
            AddVirtualButton(new MeasureVirtualButton { Handle = vb.Handle, Name = vb.Name });
        }

        private void AddVirtualButton(MeasureVirtualButton vb)
        {
            // Skips a button whose Handle is already present, so the first name seen for a handle
            // is kept.
            if (!VirtualButtons.Select(s => s.Handle).Contains(vb.Handle))
            {
                VirtualButtons.Add(new MeasureVirtualButton { Handle = vb.Handle, Name = vb.Name });
            }
        }

        public static MeasureEventDevice operator +(MeasureEventDevice d1, MeasureEventDevice d2)
        {
            var ed = new MeasureEventDevice();
            ed.Handle = d1.Handle;
            ed.Tag = d1.Tag;
            // Duplicates are dropped: addresses A1, B2 merged with B2, C3 give three entries.
            ed.HwAddresses = new HashSet<string>(d1.HwAddresses.Union(d2.HwAddresses)).ToList();
            ed.FirmwareVersion = d1.FirmwareVersion.HasValue ? d1.FirmwareVersion : d2.FirmwareVersion;
            ed.IsRepeater = d1.IsRepeater || d2.IsRepeater;
            ed.IsMobileApp = d1.IsMobileApp || d2.IsMobileApp;
            ed.IsGateway = d1.IsGateway || d2.IsGateway;
            ed.Name = ChooseBestString(d1.Name, d2.Name);
            ed.Configuration = ChooseBestString(d1.Configuration, d2.Configuration);
            ed.VirtualButtons = new List<MeasureVirtualButton>();
            // Union compares MeasureVirtualButton instances by reference, so deduplication by
            // Handle happens in AddVirtualButton, where d1's name wins for a shared handle.
            foreach (var vb in d1.VirtualButtons.Union(d2.VirtualButtons))
            {
                ed.AddVirtualButton(vb);
            }
            ed.Address = d1.Address;
            return ed;
        }

        /// <summary>
        /// Prefers whichever string is not null or whitespace; when both are blank or both have
        /// text, string1 is returned, e.g. (" ", "Kitchen") gives "Kitchen" and ("Hall", "Kitchen")
        /// gives "Hall".
        /// </summary>
        private static string ChooseBestString(string string1, string string2)
        {
            bool strVoid1 = string.IsNullOrWhiteSpace(string1);
            bool strVoid2 = string.IsNullOrWhiteSpace(string2);
            if (strVoid1 && !strVoid2)
            {
                return string2;
            }
            else if (!strVoid1 && strVoid2)
            {
                return string1;
            }
            else if (string1 == string2)
            {
                return string1;
            }
            else
            {
                return string1;
            }
        }

    }
}
