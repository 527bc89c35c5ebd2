namespace Renmenia.Models
{
    // One recharge record; RecordWindow binds these lower-case names.
    public class RecordData
    {
        public string title { get; set; }
        public string content { get; set; }
        public string time { get; set; }
    }
}
