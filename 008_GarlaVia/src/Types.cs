/*
 * Shared enums, flag sets, string constants and interfaces used across the program. Timer steps,
 * Bliss2 commands and modes, NFC command bytes, 12B2 fields and functions, and gateway states live
 * here. Several enums carry StringEnumConverter, so JSON holds member names rather than numbers
 * and renaming a member changes the wire format. The interfaces describe plants, devices, keys,
 * key storage, platform services and user tokens without tying them to an implementation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarlaVia
{
    /// <summary>
    /// The Pwm variants take the negated values of Pulse, AstroOn and AstroOff (3, 4, 5 become -3,
    /// -4, -5), so code that reads these numbers must accept negatives.
    /// </summary>
    public enum TimerStepType
    {
        Undefined = 0,
        On = 1,
        Off = 2,
        Pulse = 3,
        AstroOn = 4,
        AstroOff = 5,
        Pwm = -3,
        AstroPwmOn = -4,
        AstroPwmOff = -5
    }

    /// <summary>
    /// Days combine bitwise with Saturday at bit 0, e.g. Saturday | Sunday = 3, Monday through
    /// Friday = 4 + 8 + 16 + 32 + 64 = 124, and all seven days = 127.
    /// </summary>
    [Flags]
    public enum TimerStepDays
    {
        None = 0,
        Saturday = (1 << 0),
        Sunday = (1 << 1),
        Monday = (1 << 2),
        Tuesday = (1 << 3),
        Wednesday = (1 << 4),
        Thursday = (1 << 5),
        Friday = (1 << 6)
    }

    public enum Bliss2Season
    {
        Winter = 0,
        Summer = 1
    }

    /// <summary>
    /// Backed by byte so each mode fits in a single byte.
    /// </summary>
    public enum Bliss2Mode : byte
    {
        Off = 0,
        Auto = 1,
        Manual = 2,
        ManualTimer = 3,
        FutureProgram = 4,
        Away = 5,
        LocalManual = 6
    }

    /// <summary>
    /// Byte-backed with values 0x80 and 0x81; no member has value 0.
    /// </summary>
    public enum Bliss2DeviceType : byte
    {
        Thermostat = 0x80,
        Actuator = 0x81
    }

    public enum Bliss2TemperatureUnitOfMeasure
    {
        Celsius = 0,
        Fahrenheit = 1
    }

    /// <summary>
    /// Values are explicit, so source order does not matter: SpecifyModel (32) is declared before
    /// 26 and 27. Values 23 and 28 to 31 are unused, and the system commands sit at 253 to 255.
    /// </summary>
    public enum Bliss2CommandType
    {
        SetDateTime = 1,
        AddBliss2 = 2,
        DeleteDevice = 3,
        SetUnitOfMeasure = 4,
        SetThermalDifference = 5,
        SetOffTemperature = 6,
        SetPrimaryMode = 7,
        SetManualTimer = 8,
        SetFutureProgram = 9,
        SetAway = 10,
        SetSchedule = 11,
        SetTimezone = 12,
        SetName = 13,
        SetSeason = 14,
        SetTemperatureOffset = 15,
        Calibrate = 16,
        SetGatewayMode = 17,
        ConfigurationTransaction =  18,
        SetThermalInertia = 19,
        AcquisitionTransaction = 20,
        Identificate = 21,
        SetBrightness = 22,
        AddActuator = 24,
        SetActuatorHumidity = 25,

        SpecifyModel = 32,

        SetBlock = 26,
        SetPowerSupply = 27,

        // System commands
        GetActualState = 253,
        GetDeviceList = 254,
        GetConfiguration = 255,
    }

    /// <summary>
    /// UpdateParameters and UpdateAstro share 0x80, so the byte alone does not identify the
    /// command. Its meaning depends on which device family it targets, and converting 0x80 back to
    /// a name cannot tell the two apart.
    /// </summary>
    public enum NfcCommand : byte
    {
        // 1Y Commands
        UpdateParameters = 0x80,
        UpdateCalendar = 0x81,
        UpdateProgDaily = 0x82,
        UpdateProgWeekly = 0x83,

        // 12BD Commands
        UpdateAstro = 0x80,
        UpdateProgram = 0x84,

        // Server-stored configuration, never sent to a device
        Configuration = 0x00,
    }

    /// <summary>
    /// Bits 0 to 9 are used, so this enum is int-backed rather than byte; e.g. Save | SetUTCTime =
    /// 1 + 32 = 33.
    /// </summary>
    [Flags]
    public enum Device7MNfcCommand
    {
        Save = (1 << 0),
        Abort = (1 << 1),
        ResetCounter = (1 << 2),
        ResetAlarmOutputs = (1 << 3),
        UpdateReadings = (1 << 4),
        SetUTCTime = (1 << 5),
        SetPulseLedOperationMode = (1 << 6),
        SaveNfcInstallationSetting = (1 << 7),
        // Steps of the installation that the app handles itself; they are never sent as they are.
        CalculateInstallationValue = (1 << 8),
        ActivateInstalledDevice = (1 << 9),
    }

    /// <summary>
    /// LegalTimeBits masks bits 2 to 5 (4 + 8 + 16 + 32 = 60); for example PinEnabled |
    /// LegalTimeEurope = 9, and 9 &amp; LegalTimeBits = 8 isolates the legal-time choice.
    /// </summary>
    [Flags]
    public enum NfcCommonFlags: byte
    {
        PinEnabled     = (1 << 0),
        Holiday        = (1 << 1),

        LegalTimeOff       = (1 << 2),
        LegalTimeEurope    = (1 << 3),
        LegalTimeBrazil    = (1 << 4),
        LegalTimeAustralia = (1 << 5),

        ProgWeekly     = (1 << 6),

        LegalTimeBits = (LegalTimeOff | LegalTimeEurope |
            LegalTimeBrazil | LegalTimeAustralia),
    }

    public enum DeviceStatus
    {
        Unknown = 0,
        Unavailable = 1,
        Off = 2,
        On = 3,
    }

    public enum ButtonStatus
    {
        Unknown = 0,
        Off = 1,
        On = 2,
    }

    /// <summary>
    /// Serialized as "A" or "B" rather than 0 or 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Channel
    {
        A = 0,
        B = 1,
    }

    /// <summary>
    /// Numbered from 1, unlike Channel, so default(Channel12B2) is 0 and matches no member.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Channel12B2
    {
        A = 1,
        B = 2,
        C = 3,
        D = 4,
        E = 5,
        F = 6,
    }


    /* 12B2 commands and events */
    public enum Device12B2Source
    {
        Device = 0,
        AppBle = 1,
        AppNfc = 2,
    }

    /// <summary>
    /// Settings fields use 1 to 7, key fields 128 to 132, and the Internal entries take the top of
    /// the byte range, with 255 declared before 254.
    /// </summary>
    public enum Device12B2Field
    {
        AstroSettings = 1,
        DateAndTime = 2,
        LegalTime = 3,
        Pin = 4,
        WeeklyProg = 5,
        YearlyProg = 6,
        DailyProg = 7,

        MasterKey = 128,
        SlaveKey = 129,
        Key1YP2 = 130,
        Key1321 = 131,
        KeysReset = 132,

        InternalMasterKey = 255,
        InternalHwAddress = 254,
    }

    /// <summary>
    /// Only bit 0 is defined; None is the empty set.
    /// </summary>
    [Flags]
    public enum Device12B2Flags
    {
        None = 0,
        PinEnabled = (1 << 0),
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Device12B2ModelType
    {
        None = 0,
        EnsureOff = 1,
        EnsureOn = 2,
    }

    /// <summary>
    /// Numbered 1 to 11 with no zero member, so default(Device12B2Function) is not a valid
    /// function.
    /// </summary>
    public enum Device12B2Function
    {
        Off = 1,
        On = 2,
        AstroOff = 3,
        AstroOn = 4,
        Pulse = 5,
        AstroOffPulse = 6,
        AstroOnPulse = 7,
        SunriseCorrection = 8,
        SunsetCorrection = 9,
        Cyclic = 10,
        Random = 11,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Device12B2EventType
    {
        Clock = 0,
        Pulse = 1,
        Astro = 2,
        Cyclic = 3,
        Random = 4,
    }

    /// <summary>
    /// Member names stay as they stand; JSON carries these names, so renaming one breaks stored
    /// data.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Device7051Function
    {
        OC = 1,
        OCm = 2,
        UC = 3,
        UCm = 4,
        W = 5,
        Wm = 6,
        IV = 7,
        IIIpIII = 8,
    }

    /// <summary>
    /// Monday = 1 through Sunday = 7, which differs from System.DayOfWeek (Sunday = 0) and from the
    /// bit order of TimerStepDays, so conversions between them need an explicit mapping.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WeekDay
    {
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7,
    }

    /// <summary>
    /// The first sixteen members take implicit values 0 (Italy) to 15 (Hungary), and the last three
    /// count down from 0xFF. Inserting a member in the middle renumbers every later implicit one.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CountryType
    {
        Italy,
        Netherlands,
        Poland,
        Portugal,
        Romania,
        Sweden,
        UnitedKingdom,
        Austria,
        Belgium,
        Switzerland,
        CzechRepublic,
        Germany,
        Denmark,
        Spain,
        France,
        Hungary,

        Usa = 0xFF,
        Mexico = 0xFE,
        Canada = 0xFD,
    }

    /// <summary>
    /// Explicit values 0 to 4, serialized by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TimezoneType
    {
        None = 0,
        Europe = 1,
        Brazil = 2,
        Australia = 3,
        US = 4,
    }


    /// <summary>
    /// Implicit values 0 and 1; JSON uses the names.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CoordinateType
    {
        LatLng,
        ZipCode,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventType
    {
        On,
        Off,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChronoProgramType
    {
        Daily,
        Weekly,
    }

    /// <summary>
    /// Values run 1 to 30 and are serialized by name, so a rename changes the JSON even though the
    /// number stays.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SmartTimerFunction
    {
        OFF = 1,
        ON = 2,
        AI = 3,
        DI = 4,
        GI = 5,
        LI = 6,
        PI = 7,
        SW = 8,
        SP = 9,
        AE = 10,
        BE = 11,
        CE = 12,
        DE = 13,
        EE = 14,
        FE = 15,
        EEa = 16,
        EEb = 17,
        WD = 18,
        GE = 19,
        LE = 20,
        PE = 21,
        IT = 22,
        SS = 23,
        PS = 24,
        SHp = 25,
        AC = 26,
        DC = 27,
        GC = 28,
        LC = 29,
        PC = 30,
    }

    /// <summary>
    /// Numbered 1 to 6; 0 is not a member.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SmartTimerScale
    {
        Decisecond = 1,
        Second = 2,
        MinuteSecond = 3,
        Minute = 4,
        HourMinute = 5,
        Hour = 6,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SmartTimerCountMode
    {
        Increasing,
        Decreasing,
    }

    /// <summary>
    /// Explicit values 0 to 3.
    /// </summary>
    public enum GatewayUpdateState
    {
        Pending=0,
        Updating = 1,
        Rebooting = 2,
        Connected = 3
    }

    /// <summary>
    /// Starts at 1, so 0 is not a valid mode.
    /// </summary>
    public enum GatewayFunctioningMode
    {
        BleOnly = 1, // gateway supporting only ble without wifi
        BleWifi = 2,  // gateway supporting ble and wifi
    }

    /// <summary>
    /// Byte-backed, values 1 to 7.
    /// </summary>
    public enum ActuatorMode:byte
    {
        Mirror = 1,
        Heating = 2,
        Cooling = 3,
        GeneralHeating = 4,
        GeneralCooling = 5,
        Dehumidifier = 6,
        Humidifier = 7
    }

    /// <summary>
    /// Independent bits; e.g. GatewayPaired | Clicked = 5.
    /// </summary>
    [Flags]
    public enum Finder12B2Flags
    {
        None = 0,
        GatewayPaired = (1 << 0),
        GpsFix = (1 << 1),
        Clicked = (1 << 2),
    }

    /// <summary>
    /// Clicked is bit 3 here but bit 2 in Finder12B2Flags, so the two flag sets cannot be cast into
    /// each other.
    /// </summary>
    [Flags]
    public enum FinderGatewayFlags
    {
        None = 0,
        WifiConnected = (1 << 0),
        MqttConnected = (1 << 1),
        SubGhzEnabled = (1 << 2),
        Clicked = (1 << 3),
    }

    /// <summary>
    /// String counterparts of on and off for Bliss2 status fields.
    /// </summary>
    public static class Bliss2Status
    {
        public const string On = "ON";
        public const string Off = "OFF";
    }

    /// <summary>
    /// Byte-backed; 0 means the supply is unavailable.
    /// </summary>
    public enum Bliss2PowerSupply : byte
    {
        Unavailable = 0,
        Battery = 1,
        Cable = 2,
        Auto = 3,
    }

    public interface IPlant
    {
        // Plant handle
        string Handle { get; }
    }

    /// <summary>
    /// Read-only identity plus Name and Configuration, which are the only settable members.
    /// </summary>
    public interface IDevice
    {
        // Unique Device handle
        string Handle { get; }
        // Device TAG
        string Tag { get; }
        // Device address, if available
        string Address { get; }

        byte[] Data { get; }
        // Device configurations...
        string Name { get; set; }
        string Configuration { get; set; }
        // The gateway handle that device is associated with
        string GatewayHandle { get; }
        // Firmware version
        int FirmwareVersion { get; }

        /// <summary>
        /// Byte forms of Handle and Address for binary payloads.
        /// </summary>
        byte[] GetHandleBytes();
        byte[] GetAddressBytes();
    }

    public interface IDeviceButton
    {
        string Handle { get; }

        string Data { get; }
    }

    /// <summary>
    /// Every 12B2 event exposes its type, a settable channel, its parameters and a validity check
    /// that logs only when a logger is passed.
    /// </summary>
    public interface IDevice12B2Event
    {
        Device12B2EventType EventType { get; }
        Channel12B2 Channel { get; set; }
        Device12B2EventParams GetParams();
        bool IsValid(ILogger logger = null);
    }

    public interface IDevice12B2PeriodEvent
    {
        IDevice12B2Event Event { get; }

        /// <summary>
        /// Writes the event into a caller-owned buffer starting at offset; the caller must supply
        /// enough room.
        /// </summary>
        void Serialize(byte[] buffer, int offset);

        bool IsValid(ILogger logger = null);
    }

    public interface IDeviceData
    {
        string Serialize();
    }

    public interface IScenario
    {
        string Handle { get; }
        string Configuration { get; set; }
    }

    /// <summary>
    /// Identity fields are read-only; Counter and Type can be changed.
    /// </summary>
    public interface IKey
    {
        string Handle { get; }

        int Index { get; }

        // not null
        byte[] Secret { get; }

        bool IsVolatile { get; }

        int Counter { get; set; }

        string Type { get; set; }
    }

    public interface IVirtualButton
    {
        // not null
        string Handle { get; }
        // not null
        byte[] Secret { get; }
    }

    /// <summary>
    /// Every operation except GenerateRandomKey is asynchronous and addressed by device handle;
    /// clientSerial defaults to 0.
    /// </summary>
    public interface IKeyStore
    {
        /// <summary>
        /// Returns the key directly rather than a Task; index is optional.
        /// </summary>
        IKey GenerateRandomKey(string type, int? index = null);

        Task<bool> HasMasterKey(string deviceHandle);
        Task<IKey> AddDeviceKey(string deviceHandle, IKey key);
        Task<IKey> CreateDeviceKey(string deviceHandle, byte[] secret, int? index = null);

        Task<IKey> LoadDeviceMasterKey(string devicehandle);
        Task<IKey> LoadDeviceKey(string devicehandle, int clientSerial = 0);

        // Remove all device keys
        Task DeleteDeviceKeys(string deviceHandle);

        Task DeleteKey(IKey key);

        // Update key counter, no id can be modified here
        Task<IKey> UpdateKey(IKey key);

        // Update key counter
        Task<int> UpdateKeyCounter(IKey key, int clientSerial = 0);
    }

    // Errors returned from API calls as exceptions or as result.error
    public static class ApiErrors
    {
        // Unable to connect to server
        public const string NetworkError = "NETWORK-ERROR";

        // API call returned Error - exceptions only!
        public const string ApiError = "API-ERROR";

        // Invalid username/password passed to authenticator
        public const string SignInFailed = "UNAUTHORIZED";

        // Attempt to re-register existing user
        public const string RegisterUserAlreadyExists = "USER-ALREADY-EXISTS";

        // Too many API clients connected to the server, no place to allocate new one
        public const string TooManyClients = "TOO-MANY-CLIENTS";

        // Invalid user pin
        public const string WrongPin = "WRONG-PIN";
    }

    /// <summary>
    /// String constants for the two function types of 1Yxx devices.
    /// </summary>
    public static class Device1YxxFunctionType
    {
        public const string Standard = "STANDARD";
        public const string Scenario = "SCENARIO";
    }

    /// <summary>
    /// GetLocalizedStringName and GetLocalizedString are separate lookups, one taking a resource
    /// name and one a plain name.
    /// </summary>
    public interface IPlatform
    {
        // Unique Device name ("WEB", "iOS-Xamarin", "Android-.NET", etc)
        string Name { get; }
        string GetLocalizedStringName(string resourceName);
        string GetLocalizedString(string name);
    }

    public interface IPlatformService: IPlatform
    {
        // Application name
        string ApplicationName { get; }
        // Application build number
        int ApplicationBuild { get; }
        // Unique client id (GUID)
        string GetClientId();
        // Client device model ("Samsung S6", "iPhone X", "System", etc)
        string GetClientModel();
        
        // Debug output
        void Debug(string format, params object[] args);
        // Error reporting
        void Error(Exception exception, string format, params object[] args);
    }

    /// <summary>
    /// Asynchronous lookups of plants and devices by handle.
    /// </summary>
    public interface IPlantStore
    {
        Task<IPlant> GetPlant(string handle);

        // Get device associated with handle
        Task<IDevice> GetDevice(string handle);
    }

    /// <summary>
    /// Generic over the token and user id types; ExpiresAt is nullable, so a token may carry no
    /// expiry.
    /// </summary>
    public interface IUserToken<TTokenId, TUserId>
    {
        TTokenId Id { get; }
        TUserId UserId { get; }
        string Identifier { get; }
        string Issuer { get; }
        string AccessToken { get; }
        string RefreshToken { get; }
        DateTime? ExpiresAt { get; }
        string GeographicAvailability { get; }
    }
}
