namespace TalnoTor.Rksv
{
    // Ein signierter Beleg, den der Server noch nicht bestätigt hat.
    public class OffenerBeleg
    {
        /// <summary>
        /// Uuid is the device_uuid the server uses to confirm or reject this receipt.
        /// </summary>
        public string Uuid { get; set; }
        public long? AuftragId { get; set; }
        public string Art { get; set; }
        public string Jws { get; set; }
        public long Nummer { get; set; }
        /// <summary>
        /// Auftrag holds the order text of an offline sale; null means no order is sent with it.
        /// </summary>
        public string Auftrag { get; set; }
    }
}
