namespace ExplorerNative;

/// <summary>Whether what is about to be downloaded will fit, and what is already part-way down.</summary>
public static class SyncSpace
{
    /// <summary>What is kept back however little the disk holds, so the sync cannot be what fills it.</summary>
    public const long TwoGigabytes = 2L << 30;

    /// <summary>
    /// The larger of 2 GB and five percent of the drive.
    /// </summary>
    public static long Margin(long volumeTotal) => Math.Max(TwoGigabytes, volumeTotal / 20);

    /// <summary>What may be taken, after the margin is kept back.</summary>
    public static long Room(long free, long volumeTotal) => Math.Max(0, free - Margin(volumeTotal));

    /// <summary>
    /// On a 1000 GB drive the margin is 50 GB. Below about 40 GB the 2 GB floor applies.
    /// </summary>
    public static bool Fits(long need, long free, long volumeTotal) => need <= Room(free, volumeTotal);

    /// <summary>By how much <paramref name="need"/> is down, zero when it fits.</summary>
    public static long Shortfall(long need, long free, long volumeTotal) =>
        Math.Max(0, need - Room(free, volumeTotal));

    /// <summary>
    /// How many of <paramref name="sizes"/> (in order) fit together. Counting them together is
    /// the point: each may fit alone while their sum does not, and letting them try in turn is
    /// how a sync ends with the last file cut off.
    /// </summary>
    public static int HowManyFit(IEnumerable<long> sizes, long free, long volumeTotal)
    {
        var room = Room(free, volumeTotal);
        var taken = 0;
        foreach (var size in sizes)
        {
            // The first size that does not fit ends the count, even where a later, smaller one
            // would fit.
            if (size > room) break;
            room -= size;
            taken++;
        }
        return taken;
    }

    /// <summary>
    /// Where to carry on from. A part-file that is longer than the remote file cannot be a copy
    /// of it (the file was replaced by something shorter), and a recorded id that no longer
    /// matches means the file the part-file came from is gone.
    /// </summary>
    public static long ResumeOffset(long partialLength, long remoteSize, bool sameFile)
    {
        // An empty part-file, one longer than the remote file, or one from a different file starts
        // again from zero.
        if (!sameFile || partialLength <= 0 || partialLength > remoteSize) return 0;
        return partialLength;
    }

    /// <summary>
    /// The quarter a download has just moved into, or 0 when it has not moved into a new one.
    /// Progress is reported a quarter at a time. No total means no quarters.
    /// </summary>
    public static int QuarterPassed(long before, long after, long total)
    {
        if (total <= 0) return 0;
        var was = (int)(before * 4 / total);
        var now = (int)(after * 4 / total);
        // With total 100, going from 20 to 30 gives 25 and going from 70 to 100 gives 0, so the
        // end is never reported as a quarter.
        return now > was && now < 4 ? now * 25 : 0;
    }

    /// <summary>
    /// Work of more than a gigabyte or more than 200 files.
    /// </summary>
    public static bool IsBig(long bytes, int files) => bytes > 1L << 30 || files > 200;
}
