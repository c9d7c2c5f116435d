/*
 * Plain data holder that pairs a status value (error, canceled, added, configuring or completed)
 * with an address string, a data string and an integer percentage.
 */
namespace GarlaVia
{
    public class Bliss2AddUpdate
    {
        public enum Status
        {
            Error,
            Canceled,
            Added,
            Configuring,
            Completed,
        }

        public Status CurrentStatus { get; set; }
        public string Address { get; set; }
        public string Data { get; set; }
        public int Percentage { get; set; }
    }
}
