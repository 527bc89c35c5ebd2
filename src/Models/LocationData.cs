/*
 * Holds one row of the server list. A row is either a server or, when IsGroupHeader is set, the
 * header LocationDB adds above each area; a header fills only Location, Area and FlagURL.
 */
namespace Renmenia.Models
{
    // One server of the list. The visibility and style values are the names the list binds.
    public class LocationData
    {
        public int Location_Id { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// True only on the header rows LocationDB inserts. SelectLocation ignores clicks on them,
        /// and FirstServer skips them.
        /// </summary>
        public bool IsGroupHeader { get; set; }
        public string FlagURL { get; set; }
        public string ConfContent { get; set; }
        public string BurdenURL { get; set; }
        public string BurdenColor { get; set; }
        public string BurdenText { get; set; }
        public string Area { get; set; }
        public string Net { get; set; }
        public string Tls { get; set; }
        public int Ping { get; set; }
        public string StatusVisibility { get; set; }
        public string PingStatus { get; set; }
        public string PingStatusStyle { get; set; }
        public string AvailableVisibility { get; set; }
        public string Addr { get; set; }
        public int Port { get; set; }
        public string Host { get; set; }
    }
}
