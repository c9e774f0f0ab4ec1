namespace HGFramework.PureHelpers
{
    /// <summary>
    /// The game's logger, handed to the library through InitEasyStorage.SetLogging.
    /// </summary>
    public interface ILogging
    {
        /// <summary>
        /// Writes one message to the game's log.
        /// </summary>
        void Log( string szMessage );
    }
}
