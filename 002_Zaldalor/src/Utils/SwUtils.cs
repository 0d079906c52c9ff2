namespace Zaldalor.Utils {
  /// <summary>
  /// Stop Watch for Timeout and Others
  /// </summary>
  public static class SwUtils {
    /// <summary>
    /// Current Time
    /// </summary>
    public static long T {
      // Milliseconds from DateUtils, so values are only meaningful as differences.
      get { return DateUtils.CurrentTimeMillis; }
    }
    public static long CurrentTimeMillis
    {
      get { return T; }
    }
    /// <summary>
    /// for simple use case
    /// start, check ElapsedTime is overlapped please use directly [System.Diagnostics.Stopwatch] 
    /// [long timer=SwUtils.T];
    /// [string elapsedTime = SwUtils.ElapsedTime(timer);]
    /// </summary>
    /// <param name="pre">recorded previous timer</param>
    /// <returns>ex)[123 ms]</returns>
    [System.Obsolete("Use SwUtils.F")]
    public static string ElapsedTime(long pre) {
      return F(pre);
    }
    public static string F(long pre)
    {
      // d3 pads to at least three digits. For example, 5 ms gives "[005 ms]".
      return string.Format("[{0:d3} ms]", Elapsed(pre));
    }
    public static long Elapsed(long pre) {
      return T - pre;
    }
    /// <summary>
    /// Strictly greater. Exactly ms elapsed gives false.
    /// </summary>
    public static bool Gt(long pre, int ms) {
      return Elapsed(pre) > ms;
    }
  }
}
