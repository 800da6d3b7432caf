/*
 * Runs a VSS abort and then a writer stability check, each in its own try so the check still runs
 * after a failed abort, records one error code per failure, and returns true only when both
 * succeed.
 */
using System;
using System.Collections.Generic;

internal static class SnapshotTermination {
    internal static bool AbortAndVerify(Action abort, Func<bool> writersStable, ICollection<string> errors) {
        bool aborted = false, stable = false;
        try { abort(); aborted = true; } catch (Exception) { errors.Add("VSS_ABORT_FAILED"); }
        try { stable = writersStable(); if (!stable) errors.Add("VSS_WRITERS_NOT_STABLE_AFTER_ABORT"); }
        catch (Exception) { errors.Add("VSS_WRITER_CLEANUP_CHECK_FAILED"); }
        return aborted && stable;
    }
}
