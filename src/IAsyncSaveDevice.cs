namespace EasyStorage
{
    using System;

    /// <summary>
    /// A device that loads and saves files in containers on another thread and reports when done.
    /// </summary>
    public interface IAsyncSaveDevice
    {
        /// <summary>
        /// False while one of the device's loads or saves is running.
        /// </summary>
        bool IsReady { get; }

        event EventHandler<FileActionCompletedEventArgs> LoadCompleted;

        event EventHandler<FileActionCompletedEventArgs> SaveCompleted;

        /// <summary>
        /// Opens the file for reading, hands it to fileAction, then raises LoadCompleted.
        /// </summary>
        void LoadAsync( string containerName, string fileName, FileAction fileAction );

        /// <summary>
        /// Creates or replaces the file, hands it to fileAction, then raises SaveCompleted.
        /// </summary>
        void SaveAsync( string containerName, string fileName, FileAction fileAction );

        /// <summary>
        /// Removes the file from the container.
        /// </summary>
        void Delete( string containerName, string fileName );
    }
}
