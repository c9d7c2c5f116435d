// Stands in for Android.Nfc and Android.Nfc.Tech of Mono.Android: an NFC radio that is on, with foreground
// dispatch to the activity that asks for it. No tag is near until a run presents one; a tag that is not
// near answers as a lost tag does.
using System;
using System.Linq;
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
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraId = "android.nfc.extra.ID";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

        internal static readonly NfcAdapter Instance = new NfcAdapter();

        private NfcAdapter() { }

        public static NfcAdapter GetDefaultAdapter(Context context) => Instance;

        public bool IsEnabled => true;

        /// <summary>The activity and intent that a tag brought near is dispatched to; null when none asked.</summary>
        internal (Activity activity, PendingIntent intent)? ForegroundDispatch { get; private set; }

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists) =>
            ForegroundDispatch = (activity, intent);

        public void DisableForegroundDispatch(Activity activity)
        {
            if (ForegroundDispatch?.activity == activity)
                ForegroundDispatch = null;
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

        internal Tag(byte[] id, string[] techList)
        {
            this.id = id;
            this.techList = techList;
        }

        public byte[] GetId() => id;
        public string[] GetTechList() => techList;
        internal bool Has(Type tech) => techList.Contains(tech.FullName);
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
            if (!TagIsNear)
                throw new TagLostException();
            IsConnected = true;
        }

        public void Close() { IsConnected = false; }

        /// <summary>A tag is near only while a run presents it; none does yet.</summary>
        protected virtual bool TagIsNear => false;

        protected void CheckConnected()
        {
            if (!IsConnected)
                throw new Java.Lang.IllegalStateException("Call connect() first!");
            if (!TagIsNear)
                throw new TagLostException();
        }

        internal static T Get<T>(Tag tag, Func<Tag, T> create) where T : BasicTagTechnology =>
            tag != null && tag.Has(typeof(T)) ? create(tag) : null;
    }

    public sealed class NfcV : BasicTagTechnology
    {
        private NfcV(Tag tag) : base(tag) { }
        public static NfcV Get(Tag tag) => Get(tag, t => new NfcV(t));

        public byte[] Transceive(byte[] data)
        {
            CheckConnected();
            throw new TagLostException();
        }
    }

    public sealed class Ndef : BasicTagTechnology
    {
        private Ndef(Tag tag) : base(tag) { }
        public static Ndef Get(Tag tag) => Get(tag, t => new Ndef(t));

        public NdefMessage CachedNdefMessage => null;
    }

    public sealed class NdefFormatable : BasicTagTechnology
    {
        private NdefFormatable(Tag tag) : base(tag) { }
        public static NdefFormatable Get(Tag tag) => Get(tag, t => new NdefFormatable(t));
    }

    public sealed class MifareUltralight : BasicTagTechnology
    {
        private MifareUltralight(Tag tag) : base(tag) { }
        public static MifareUltralight Get(Tag tag) => Get(tag, t => new MifareUltralight(t));

        public byte[] ReadPages(int pageOffset)
        {
            CheckConnected();
            throw new TagLostException();
        }

        public void WritePage(int pageOffset, byte[] data)
        {
            CheckConnected();
            throw new TagLostException();
        }
    }
}
