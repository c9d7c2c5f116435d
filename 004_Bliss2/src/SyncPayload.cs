/*
 * One sync batch. Devices and daily and monthly histories travel as typed arrays, while houses and
 * shares are carried as strings.
 */
namespace Bliss2
{
    public class SyncPayload
    {
        public SyncDevice[] Devices { get; set; }
        public string Houses { get; set; }
        public string Shares { get; set; }
        public SyncDailyHistory[] DailyHistories { get; set; }
        public SyncMonthlyHistory[] MonthlyHistories { get; set; }
    }
}
