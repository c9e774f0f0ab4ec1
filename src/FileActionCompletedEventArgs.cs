namespace EasyStorage
{
    using System;

    /// <summary>
    /// Raised by a save device when a load or save has finished.
    /// </summary>
    public class FileActionCompletedEventArgs : EventArgs
    {
        #region Constructor

        public FileActionCompletedEventArgs( Exception p_error )
        {
            Error = p_error;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// The exception that ended the operation; null on success.
        /// </summary>
        public Exception Error { get; private set; }

        #endregion Properties
    }
}
