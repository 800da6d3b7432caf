/*
 * Tracks a time-limited lease named by a GUID, with wall times in seconds and elapsed times in
 * milliseconds. Apply accepts renew or release directives in strict sequence order. Each renewal
 * moves the wall and elapsed limits at most 45 seconds ahead and never past the fixed deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class SnapshotLease {
    private readonly string id;
    private readonly long deadline, maximumElapsed;
    /// <summary>
    /// sequence starts at -1, so the first directive must carry sequence 0. A release does not
    /// advance it.
    /// </summary>
    private long wallLimit, elapsedLimit, sequence = -1;
    public SnapshotLease(string id, long deadline, long now, int maximumSeconds = 900) {
        Guid parsed;
        if (maximumSeconds != 900 && maximumSeconds != 1800 && maximumSeconds != 7200 ||
            !Guid.TryParseExact(id, "D", out parsed) || parsed == Guid.Empty || deadline <= now || deadline > now + maximumSeconds)
            throw new InvalidDataException("Invalid generation lease");
        // The whole lifetime is converted to milliseconds; a 900-second span gives 900,000. The
        // first window lasts at most 30 seconds.
        this.id = id; this.deadline = deadline; maximumElapsed = (deadline - now) * 1000;
        wallLimit = Math.Min(deadline, now + 30); elapsedLimit = Math.Min(maximumElapsed, 30000);
    }
    public bool Alive(long now, long elapsed) { return now < wallLimit && now < deadline && elapsed < elapsedLimit && elapsed < maximumElapsed; }
    public bool Apply(Dictionary<string, object> input, long expectedSequence, long now, long elapsed) {
        if (!Alive(now, elapsed)) throw new InvalidDataException("LEASE_EXPIRED");
        if (!(input["check_id"] is string) || (string)input["check_id"] != id || !(input["sequence"] is int) || (int)input["sequence"] != expectedSequence || expectedSequence != sequence + 1)
            throw new InvalidDataException("Lease binding changed");
        if ((string)input["directive"] == "release") {
            // Both limits are zeroed before the reason is checked, so any release ends the lease
            // even when its reason is rejected.
            wallLimit = 0; elapsedLimit = 0;
            if ((string)input["reason"] != "OPERATOR_RELEASE" && (string)input["reason"] != "SOURCE_SCAN_COMPLETE")
                throw new InvalidDataException("LEASE_EXPIRED");
            return false;
        }
        if ((string)input["directive"] != "renew" || (!(input["lease_until"] is int) && !(input["lease_until"] is long)))
            throw new InvalidDataException("Invalid lease directive");
        long requested = Convert.ToInt64(input["lease_until"]);
        if (requested <= now || requested > now + 45 || requested > deadline) throw new InvalidDataException("Invalid lease duration");
        // For example, with now 100, elapsed 20,000 and requested 140, wallLimit becomes 140 and
        // elapsedLimit becomes 60,000, capped at maximumElapsed.
        sequence = expectedSequence; wallLimit = requested; elapsedLimit = Math.Min(maximumElapsed, elapsed + (requested - now) * 1000);
        return true;
    }
}
