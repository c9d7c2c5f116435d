/*
 * A Device7M serializer that accepts 7M24-family tags and pairs them with the 12-counter
 * deserializer; all writing is inherited.
 */
namespace GarlaVia
{
    public class Device7M24Serializer : Device7MSerializer
    {
        public override bool CheckTag(string tag)
        {
            return DeviceInfo.Is7M24FamilyTag(tag);
        }

        protected override Device7MDeserializer GetDeserializer()
        {
            return new Device7M24Deserializer();
        }
    }
}
