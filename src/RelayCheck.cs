/*
 * Holds one relay answer: HTTP status, optional code, error and ticket. Fallback is true for no
 * response, 404 and 502–504. ConnCode gives C8 for no response, C10 for 429 or 5xx, and C9
 * otherwise.
 */
namespace AldaRio
{
    // Outcome of asking the relay about a destination; only a 200 counts as reachable.
    public sealed class RelayCheck
    {
        public int Status;          // 0 = no HTTP response
        public string Code, Error;  // relay's machine-readable code, if any
        public string Ticket;

        public bool Ok => Status == 200;
        public bool Fallback => Status == 0 || Status == 404 || Status == 502 || Status == 503 || Status == 504;
        public string ConnCode => Status == 0 ? "C8" : (Status == 429 || Status >= 500) ? "C10" : "C9";
        public override string ToString() =>
            Status == 0 ? "not reachable: " + Error : Status + " " + (Code ?? "") + (Error != null ? " (" + Error + ")" : "");
    }
}
