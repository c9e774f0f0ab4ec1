namespace EasyStorage
{
    using HGFramework.PureHelpers;

    /// <summary>
    /// This is so you can hook up the EasyStorage logging to something
    /// if you want (and this isn't XBOX so the debug logging won't help)
    /// </summary>
    public static class InitEasyStorage
    {
        #region Constructor

        #endregion

        #region Methods

        /// <summary>
        /// Replaces the shared log sink used by the library; call it before any storage work starts
        /// if those messages should reach the given logger.
        /// </summary>
        public static void SetLogging(ILogging log)
        {
            LogHub.Log = log;
        }

        #endregion
    }
}
