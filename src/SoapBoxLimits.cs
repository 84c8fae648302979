namespace SoapBox
{
    /// <summary>
    /// The limits of the cart's current resume, set by the Runner around each one and 0 between them:
    /// Deadline in Stopwatch ticks, MemoryCeiling in bytes of managed heap.
    /// </summary>
    internal static class SoapBoxLimits
    {
        public static long Deadline;
        public static long MemoryCeiling;
    }
}
