namespace HGFramework.PureHelpers
{
    /// <summary>
    /// The shared log sink; null until InitEasyStorage.SetLogging sets it.
    /// </summary>
    public static class LogHub
    {
        #region Properties

        /// <summary>
        /// Where the library's messages go; a null sink drops them.
        /// </summary>
        public static ILogging Log { get; set; }

        #endregion Properties
    }
}
