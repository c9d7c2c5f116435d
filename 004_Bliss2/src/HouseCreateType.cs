/*
 * Input type HouseCreate, which takes a new house's name, handle and timezone from the BlissHouse
 * model.
 */
using GarlaVia;
using GraphQL.Types;

namespace Bliss2
{
    public class HouseCreateType: InputObjectGraphType<BlissHouse>
    {
        public HouseCreateType()
        {
            this.Name = "HouseCreate";
            this.Field(x => x.Name);
            this.Field(x => x.Handle);
            this.Field(x => x.Timezone);
        }
    }
}
