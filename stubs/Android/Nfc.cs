// Stands in for Android.Nfc and Android.Nfc.Tech of Mono.Android: an NFC radio that is on, with foreground
// dispatch to the activity that asks for it. No tag is near until a run presents one (the runner's line
// `nfc <file>`); the tag presented before it is then gone and answers as a lost tag does.
// A tag is plain memory, kept in its file and saved back to it at each write:
//   { "tech": "NfcV", "id": "<hex>", "memory": [ "<4 bytes hex>", ... ] }
// "NfcV" is an ISO 15693 tag whose memory is its blocks; "Ndef" is a MIFARE Ultralight (NFC Forum type 2)
// tag whose memory is its pages, with the NDEF message in its TLV from page 4 on.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Nfc
{
    public sealed class NfcManager : Java.Lang.Object
    {
        public NfcAdapter DefaultAdapter => NfcAdapter.Instance;
    }

    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraId = "android.nfc.extra.ID";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

        internal static readonly NfcAdapter Instance = new NfcAdapter();

        private NfcAdapter() { }

        public static NfcAdapter GetDefaultAdapter(Context context) => Instance;

        public bool IsEnabled => true;

        /// <summary>The activity and intent that a tag brought near is dispatched to; null when none asked.</summary>
        internal (Activity activity, PendingIntent intent, string[][] techLists)? ForegroundDispatch { get; private set; }

        /// <summary>The tag in the field, if any.</summary>
        internal Tag Near { get; private set; }

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists) =>
            ForegroundDispatch = (activity, intent, techLists);

        public void DisableForegroundDispatch(Activity activity)
        {
            if (ForegroundDispatch?.activity == activity)
                ForegroundDispatch = null;
        }

        /// <summary>
        /// A tag comes near: it goes to the foreground activity when one of its tech lists fits the tag,
        /// otherwise to whatever takes ACTION_TECH_DISCOVERED.
        /// </summary>
        internal void Discover(Tag tag)
        {
            Near = tag;
            var intent = new Intent(ActionTechDiscovered).PutExtra(ExtraTag, tag).PutExtra(ExtraId, tag.GetId());
            if (tag.NdefMessage != null)
                intent.PutExtra(ExtraNdefMessages, new IParcelable[] { tag.NdefMessage });
            var dispatch = ForegroundDispatch;
            if (dispatch != null && (dispatch.Value.techLists == null || dispatch.Value.techLists.Any(list => list.All(tag.GetTechList().Contains))))
                dispatch.Value.intent.Send(intent);
            else
                ActivityThread.Host.StartActivity(ActivityThread.Application, intent, -1);
        }
    }

    public class TagLostException : Java.IO.IOException
    {
        public TagLostException() : base("Tag was lost.") { }
    }

    public sealed class Tag : Java.Lang.Object, IParcelable
    {
        private readonly byte[] id;
        private readonly string[] techList;
        private readonly string file;
        private readonly string tech;
        private readonly byte[] memory;

        private Tag(string file, string tech, byte[] id, byte[] memory, string[] techList)
        {
            this.file = file;
            this.tech = tech;
            this.id = id;
            this.memory = memory;
            this.techList = techList;
            if (tech == "Ndef")
                NdefMessage = NdefMessage.FromType2(memory);
        }

        public byte[] GetId() => id;
        public string[] GetTechList() => techList;
        internal bool Has(Type tech) => techList.Contains(tech.FullName);
        internal bool IsNear => NfcAdapter.Instance.Near == this;

        /// <summary>The NDEF message read when the tag came near.</summary>
        internal NdefMessage NdefMessage { get; }

        /// <summary>The tag that the file holds.</summary>
        internal static Tag Load(string file)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var root = json.RootElement;
            var tech = root.GetProperty("tech").GetString();
            var techList = tech == "NfcV" ? new[] { typeof(Tech.NfcV) }
                : tech == "Ndef" ? new[] { typeof(Tech.MifareUltralight), typeof(Tech.Ndef) }
                : throw new InvalidDataException($"{file}: tech is NfcV or Ndef, not {tech}.");
            var memory = Convert.FromHexString(string.Concat(root.GetProperty("memory").EnumerateArray().Select(x => x.GetString())));
            return new Tag(Path.GetFullPath(file), tech, Convert.FromHexString(root.GetProperty("id").GetString()), memory, techList.Select(t => t.FullName).ToArray());
        }

        /// <summary>The 4-byte block (page) at the index; null past the end of the memory.</summary>
        internal byte[] Read(int block)
        {
            lock (memory)
                return block >= 0 && block * 4 < memory.Length ? memory.AsSpan(block * 4, 4).ToArray() : null;
        }

        /// <summary>Writes the 4-byte block (page) and saves the memory to the file; false past its end.</summary>
        internal bool Write(int block, byte[] data)
        {
            lock (memory)
            {
                if (block < 0 || block * 4 >= memory.Length || data.Length != 4)
                    return false;
                data.CopyTo(memory, block * 4);
                var blocks = Enumerable.Range(0, memory.Length / 4).Select(i => Convert.ToHexString(memory, i * 4, 4));
                File.WriteAllText(file, JsonSerializer.Serialize(new { tech, id = Convert.ToHexString(id), memory = blocks }, new JsonSerializerOptions { WriteIndented = true }) + "\n");
                return true;
            }
        }
    }

    public sealed class NdefRecord : Java.Lang.Object, IParcelable
    {
        private readonly byte[] type;
        private readonly byte[] id;
        private readonly byte[] payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            Tnf = tnf;
            this.type = type ?? new byte[0];
            this.id = id ?? new byte[0];
            this.payload = payload ?? new byte[0];
        }

        public short Tnf { get; }
        public byte[] GetTypeInfo() => type;
        public byte[] GetId() => id;
        public byte[] GetPayload() => payload;
    }

    public sealed class NdefMessage : Java.Lang.Object, IParcelable
    {
        private readonly NdefRecord[] records;
        public NdefMessage(NdefRecord[] records) { this.records = records; }
        public NdefRecord[] GetRecords() => records;

        /// <summary>
        /// The message of the NDEF TLV of a type 2 tag's memory (the TLVs start at page 4); null when
        /// there is none or it does not parse.
        /// </summary>
        internal static NdefMessage FromType2(byte[] memory)
        {
            try
            {
                for (var i = 16; i < memory.Length && memory[i] != 0xFE; )
                {
                    if (memory[i] == 0x00)
                    {
                        i++;
                        continue;
                    }
                    var type = memory[i];
                    var length = memory[i + 1] == 0xFF ? memory[i + 2] << 8 | memory[i + 3] : memory[i + 1];
                    i += memory[i + 1] == 0xFF ? 4 : 2;
                    if (type == 0x03)
                        return Parse(memory.AsSpan(i, length).ToArray());
                    i += length;
                }
            }
            catch (ArgumentException) { }
            catch (IndexOutOfRangeException) { }
            return null;
        }

        /// <summary>The records of an NDEF message up to the one with ME (message end) set.</summary>
        private static NdefMessage Parse(byte[] data)
        {
            var records = new System.Collections.Generic.List<NdefRecord>();
            for (int i = 0, header = 0; (header & 0x40) == 0; )
            {
                header = data[i];
                int typeLength = data[i + 1];
                i += 2;
                var payloadLength = (header & 0x10) != 0 ? data[i++] : data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
                if ((header & 0x10) == 0)
                    i += 4;
                var idLength = (header & 0x08) != 0 ? data[i++] : 0;
                var type = data.AsSpan(i, typeLength).ToArray();
                var id = data.AsSpan(i + typeLength, idLength).ToArray();
                var payload = data.AsSpan(i + typeLength + idLength, payloadLength).ToArray();
                i += typeLength + idLength + payloadLength;
                records.Add(new NdefRecord((short)(header & 0x07), type, id, payload));
            }
            return new NdefMessage(records.ToArray());
        }
    }
}

namespace Android.Nfc.Tech
{
    public abstract class BasicTagTechnology : Java.Lang.Object
    {
        protected BasicTagTechnology(Tag tag) { Tag = tag; }

        public Tag Tag { get; }
        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (!Tag.IsNear)
                throw new TagLostException();
            IsConnected = true;
        }

        public void Close() { IsConnected = false; }

        protected void CheckConnected()
        {
            if (!IsConnected)
                throw new Java.Lang.IllegalStateException("Call connect() first!");
            if (!Tag.IsNear)
                throw new TagLostException();
        }

        internal static T Get<T>(Tag tag, Func<Tag, T> create) where T : BasicTagTechnology =>
            tag != null && tag.Has(typeof(T)) ? create(tag) : null;
    }

    /// <summary>
    /// ISO 15693: Transceive answers Read Single Block (0x20) and Write Single Block (0x21) on the
    /// memory, with a one-byte block number, or two bytes when the protocol extension flag (0x08) is
    /// set; any other command gets the error response "not supported", a block past the memory "block
    /// not available".
    /// </summary>
    public sealed class NfcV : BasicTagTechnology
    {
        private NfcV(Tag tag) : base(tag) { }
        public static NfcV Get(Tag tag) => Get(tag, t => new NfcV(t));

        public byte[] Transceive(byte[] data)
        {
            CheckConnected();
            var address = (data[0] & 0x08) != 0 ? 2 : 1;
            var block = address == 2 ? data[2] | data[3] << 8 : data[2];
            if (data[1] == 0x20 && data.Length == 2 + address)
                return Tag.Read(block) is byte[] read ? new byte[] { 0x00 }.Concat(read).ToArray() : new byte[] { 0x01, 0x10 };
            if (data[1] == 0x21 && data.Length == 2 + address + 4)
                return Tag.Write(block, data.Skip(2 + address).ToArray()) ? new byte[] { 0x00 } : new byte[] { 0x01, 0x10 };
            return new byte[] { 0x01, 0x01 };
        }
    }

    /// <summary>CachedNdefMessage is the message the tag held when it came near.</summary>
    public sealed class Ndef : BasicTagTechnology
    {
        private Ndef(Tag tag) : base(tag) { }
        public static Ndef Get(Tag tag) => Get(tag, t => new Ndef(t));

        public NdefMessage CachedNdefMessage => Tag.NdefMessage;
    }

    public sealed class NdefFormatable : BasicTagTechnology
    {
        private NdefFormatable(Tag tag) : base(tag) { }
        public static NdefFormatable Get(Tag tag) => Get(tag, t => new NdefFormatable(t));
    }

    /// <summary>Pages of 4 bytes: ReadPages gives 4 pages from the offset, WritePage writes one.</summary>
    public sealed class MifareUltralight : BasicTagTechnology
    {
        private MifareUltralight(Tag tag) : base(tag) { }
        public static MifareUltralight Get(Tag tag) => Get(tag, t => new MifareUltralight(t));

        public byte[] ReadPages(int pageOffset)
        {
            CheckConnected();
            var pages = Enumerable.Range(pageOffset, 4).Select(Tag.Read).ToArray();
            return pages.All(x => x != null) ? pages.SelectMany(x => x).ToArray() : throw new Java.IO.IOException("Transceive failed");
        }

        public void WritePage(int pageOffset, byte[] data)
        {
            CheckConnected();
            if (!Tag.Write(pageOffset, data))
                throw new Java.IO.IOException("Transceive failed");
        }
    }
}
