/*
 * Trial record tied to a machine ID. IsActive and Remaining compare EndsUtc with the current UTC
 * clock, and Remaining stops at zero instead of going negative.
 */
using System;

namespace EthernetBridgeConnector.Licensing
{
    public sealed class StoredTrial
    {
        public string MachineId { get; set; } = "";
        public DateTime StartedUtc { get; set; }
        public DateTime EndsUtc { get; set; }

        public bool IsActive => DateTime.UtcNow < EndsUtc;
        public TimeSpan Remaining => EndsUtc > DateTime.UtcNow ? EndsUtc - DateTime.UtcNow : TimeSpan.Zero;
    }
}
