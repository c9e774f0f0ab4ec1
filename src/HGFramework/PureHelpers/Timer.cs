namespace HGFramework.PureHelpers
{
    using System.Diagnostics;

    /// <summary>
    /// Starts timing when it is created; used to measure time-outs while polling.
    /// </summary>
    public class Timer
    {
        #region Constructor

        readonly Stopwatch m_oStopwatch = Stopwatch.StartNew();

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Milliseconds since this timer was created.
        /// </summary>
        public long GetElapsedMS()
        {
            return m_oStopwatch.ElapsedMilliseconds;
        }

        #endregion Methods
    }
}
