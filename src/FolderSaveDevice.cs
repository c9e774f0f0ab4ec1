/*
 * Stores each file at root/container/file on disk and runs every load and save on a thread-pool
 * thread. A shared counter of running operations is raised before the work is queued and lowered
 * only after the completion handler returns, so IsReady is false from the moment LoadAsync or
 * SaveAsync returns until the handlers finish. Errors are logged through LogHub and passed to the
 * completion event instead of being thrown.
 */
namespace EasyStorage
{
    using System;
    using System.IO;
    using System.Threading;
    using HGFramework.PureHelpers;

    /// <summary>
    /// The PC save device: a container is a subfolder of the root folder and a file is a file in it.
    /// Loads and saves return at once and run on a worker thread.
    /// </summary>
    public class FolderSaveDevice : IAsyncSaveDevice
    {
        #region Constructor

        readonly string m_szRootFolder;
        int             m_iRunningOperations;

        public FolderSaveDevice( string p_szRootFolder )
        {
            m_szRootFolder = p_szRootFolder;
        }

        #endregion Constructor

        #region Properties

        public bool IsReady
        {
            get
            {
                return Volatile.Read( ref m_iRunningOperations ) == 0;
            }
        }

        public event EventHandler<FileActionCompletedEventArgs> LoadCompleted;

        public event EventHandler<FileActionCompletedEventArgs> SaveCompleted;

        #endregion Properties

        #region Methods

        public void LoadAsync( string containerName, string fileName, FileAction fileAction )
        {
            Start( containerName, fileName, fileAction, bSave: false );
        }

        public void SaveAsync( string containerName, string fileName, FileAction fileAction )
        {
            Start( containerName, fileName, fileAction, bSave: true );
        }

        public void Delete( string containerName, string fileName )
        {
            File.Delete( GetPath( containerName, fileName ) );
        }

        string GetPath( string szContainerName, string szFileName )
        {
            // For root "saves", container "Options" and file "options.dat" this gives
            // saves/Options/options.dat, with the platform's separator.
            return Path.Combine( m_szRootFolder, szContainerName, szFileName );
        }

        void Start( string szContainerName, string szFileName, FileAction fileAction, bool bSave )
        {
            // Raised here rather than in Run, so IsReady is already false when the call returns
            // and a poller cannot mistake a job that has not started yet for a finished one.
            Interlocked.Increment( ref m_iRunningOperations );
            ThreadPool.QueueUserWorkItem( delegate
            {
                Run( szContainerName, szFileName, fileAction, bSave );
            } );
        }

        /// <summary>
        /// Runs on the worker thread; the file is closed before the completion event is raised, and
        /// the device is ready again only after the handlers have run.
        /// </summary>
        void Run( string szContainerName, string szFileName, FileAction fileAction, bool bSave )
        {
            Exception error = null;
            try
            {
                string szPath = GetPath( szContainerName, szFileName );
                if ( bSave )
                {
                    // Only saves create the container folder; a load from a missing one fails in
                    // OpenRead and is reported as an error.
                    Directory.CreateDirectory( Path.GetDirectoryName( szPath ) );
                }
                // File.Create truncates an existing file, so a save replaces the previous contents
                // entirely.
                using ( FileStream stream = bSave ? File.Create( szPath ) : File.OpenRead( szPath ) )
                {
                    fileAction( stream );
                }
            }
            catch ( Exception e )
            {
                // Kept rather than rethrown, so the worker thread survives and the completion
                // event carries the failure.
                error = e;
                ILogging log = LogHub.Log;
                if ( log != null )
                {
                    log.Log( ( bSave ? "Save" : "Load" ) +
                             " failed (container '" + szContainerName +
                             "', file '" + szFileName + "'): " + e.Message );
                }
            }

            try
            {
                // Copied into a local so the null check and the call see the same handler list.
                EventHandler<FileActionCompletedEventArgs> completed = bSave ? SaveCompleted : LoadCompleted;
                if ( completed != null )
                {
                    completed( this, new FileActionCompletedEventArgs( error ) );
                }
            }
            finally
            {
                // In finally so the counter drops even if a handler throws.
                Interlocked.Decrement( ref m_iRunningOperations );
            }
        }

        #endregion Methods
    }
}
