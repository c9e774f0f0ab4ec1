namespace HGFramework.PureHelpers
{
    using System.Threading;

    /// <summary>
    /// Thread helpers for code that waits on work running elsewhere.
    /// </summary>
    public static class ThreadWrapped
    {
        #region Methods

        /// <summary>
        /// The calling thread sleeps for the given number of milliseconds.
        /// </summary>
        public static void Sleep( int iMilliseconds )
        {
            Thread.Sleep( iMilliseconds );
        }

        #endregion Methods
    }
}
