/*
 * Lists the known device tag strings and sorts a tag into product families. Each family test is a
 * static method taking a raw tag, and most also have an instance property that applies it to Tag.
 * Comparisons are exact, case-sensitive string equality, so a null tag belongs to no family.
 */
namespace GarlaVia
{
    public class DeviceInfo
    {
        #region "Known Tags"
		
		public const string Finder1251 = "1251";
		public const string Finder1261 = "1261";
		public const string Finder1262 = "1262";
		public const string Finder12A1 = "12A1";
		public const string Finder12A2 = "12A2";
		public const string Finder12A4 = "12A4";
		public const string Finder1281 = "1281";
		public const string Finder1C81 = "1C81";
		public const string Finder8402 = "8402";
		public const string Finder7051 = "7051";
		public const string Finder1851 = "1851";
		public const string Finder1372 = "1372";
		public const string Finder1321 = "1321";
		public const string Finder1322 = "1322";
		public const string Finder13S2 = "13S2";
		public const string Finder1571 = "1571";
		public const string Finder1521 = "1521";
		public const string Finder1521Led = "1521LED";
		public const string Finder1YP2 = "1YP2";
		public const string Finder12B2 = "12B2";
		public const string Finder13B1 = "13B1";
		public const string FinderGateway = "GATEWAY";
		public const string FinderBliss1 = "BLISS1";
		public const string FinderBliss2 = "BLISS2";
		public const string Finder13218230S000 = "1321-8-230-S000";
		public const string FinderDORRIRIA = "DORRIRIA";
		public const string FinderRepeater = "R";
		public const string ButtonFinder = "FINDER";
		public const string ButtonEnocean = "ENOCEAN";
		public const string Finder1851Demo = "1851_demo";		
		public const string HardwareNfc = "NFC";
		public const string HardwareBle = "BLE";
		public const string HardwareNfcBle = "NFC-BLE";
		public const string Finder7M2482300110 = "7M2482300110";
		public const string Finder7M2482300210 = "7M2482300210";
		public const string Finder7M2482300310 = "7M2482300310";
		public const string Finder7M3884000112 = "7M3884000112";
		public const string Finder7M3884000212 = "7M3884000212";
		public const string Finder7M3884000312 = "7M3884000312";
		#endregion //Known Tags
		
        public string Tag { get; set; }
        
        public string Name { get; set; }
        
        public string Description { get; set; }

		public string Series { get; set; }

		public string Hardware { get; set; }

		public bool IsHardwareAvailable { get; set; }

		public bool IsDemo { get; set; }
		
		public int ResourceId { get; set; }

		/// <summary>
		/// Each property re-evaluates its test against the current Tag on every read, so it follows
		/// later changes to Tag.
		/// </summary>
		public bool Is1251Family => Is1251FamilyTag(Tag);
		
		public bool Is1281Family => Is1281FamilyTag(Tag);			

		public bool Is12AxFamily => Is12AxFamilyTag(Tag);
		
		public bool Is126xFamily => Is126xFamilyTag(Tag);
		
		public bool Is12B2Family => Is12B2FamilyTag(Tag);
		
		public bool Is8402Family => Is8402FamilyTag(Tag);

		public bool Is7051Family => Is7051FamilyTag(Tag);

		/// <summary>
		/// Only the exact tag "1851" matches, so Finder1851Demo ("1851_demo") does not.
		/// </summary>
		public bool Is1851Family => (Tag == Finder1851);
		
		public bool IsClimaFamily => Tag == Finder1C81;
		
		/// <summary>
		/// Lists two tags itself rather than calling Is15xxFamilyTag, so a DeviceInfo tagged
		/// "1521LED" gives false here while Is15xxFamilyTag("1521LED") gives true.
		/// </summary>
		public bool Is15xxFamily => Tag == Finder1571 || Tag == Finder1521;		
		
		/// <summary>
		/// Repeats the four tags of Is13xxFamilyTag, so the two must be changed together.
		/// </summary>
		public bool Is13xxFamily => Tag == Finder1372 || Tag == Finder1322 || Tag == Finder13S2 || Tag == Finder1321;

		/// <summary>
		/// Only 1321 counts as single-channel. DeviceExtensions handles 1322, 13S2 and 1372 as
		/// two-channel data.
		/// </summary>
		public bool Is13xxSingleChannel => Is13xxSingleChannelTag(Tag);
		
		public bool IsDorririaFamily => IsDorririaFamilyTag(Tag);
		
		public bool IsGateway => IsFinderGatewayTag(Tag);
		
		public bool Is7MFamily => Is7MFamilyTag(Tag);

		public bool Is7M24Family => Is7M24FamilyTag(Tag);

		public bool Is7M38Family => Is7M38FamilyTag(Tag);
		
		/// <summary>
		/// Dorriria covers the 13xx, 15xx, Finder button and 12B2 tags.
		/// </summary>
		public static bool IsDorririaFamilyTag(string tag) => Is13xxFamilyTag(tag) || Is15xxFamilyTag(tag) || IsFinderButtonTag(tag) || Is12B2FamilyTag(tag);

		public static bool Is13xxFamilyTag(string tag) => tag == Finder1372 || tag == Finder1322 || tag == Finder13S2 || tag == Finder1321;

		public static bool Is13xxSingleChannelTag(string tag) => (tag == Finder1321);

		/// <summary>
		/// Same three tags that DeviceExtensions routes to Device15xxData.
		/// </summary>
		public static bool Is15xxFamilyTag(string tag) => tag == Finder1571 || tag == Finder1521 || tag == Finder1521Led;
		
		public static bool IsFinderGatewayTag(string tag) => tag == FinderGateway;

		/// <summary>
		/// The button family is the single tag 1YP2, not the ButtonFinder constant "FINDER".
		/// </summary>
		public static bool IsFinderButtonTag(string tag) => tag == Finder1YP2;

		public static bool IsEnoceanButtonTag(string tag) => tag == ButtonEnocean;

		/// <summary>
		/// This is exactly the union of the 7M24 and 7M38 sets below, so a new 7M tag must be added
		/// here and in one of those.
		/// </summary>
		public static bool Is7MFamilyTag(string tag) => 
				(tag == Finder7M2482300110 || tag == Finder7M2482300210 || tag == Finder7M2482300310 ||
				tag == Finder7M3884000112 || tag == Finder7M3884000212 || tag == Finder7M3884000312);
		
		public static bool Is7M24FamilyTag(string tag) => 
				(tag == Finder7M2482300110 || tag == Finder7M2482300210 || tag == Finder7M2482300310);

		public static bool Is7M38FamilyTag(string tag) => 
				(tag == Finder7M3884000112 || tag == Finder7M3884000212 || tag == Finder7M3884000312);
		
		public static bool Is8402FamilyTag(string tag) => tag == Finder8402;

		public static bool Is7051FamilyTag(string tag) => tag == Finder7051;

		public static bool Is1251FamilyTag(string tag) => tag == Finder1251;
		
		public static bool Is1281FamilyTag(string tag) => tag == Finder1281;		

		public static bool Is12AxFamilyTag(string tag) => tag == Finder12A1 || tag == Finder12A2 || tag == Finder12A4;

		public static bool Is126xFamilyTag(string tag) => tag == Finder1261 || tag == Finder1262;

		public static bool Is12B2FamilyTag(string tag) => tag == Finder12B2;
    }
}
