/*
 * Stores one versioned binary file in one container through an IAsyncSaveDevice, and blocks the
 * caller until the device finishes. SynchronousLoad and SynchronousSave both go through
 * SynchronousLoadSaveData. It takes a lock, polls until the device is ready, starts an
 * asynchronous load or save, then polls the shared m_eStorageState until a completion handler
 * marks it ready or a timeout passes. Loading reads a leading Int32 version and hands the rest of
 * the stream to the derived LoadActualData; saving writes the constructor's version first and then
 * calls SaveActualData. A failed or rejected load deletes the file and calls SetDefaults, and
 * failures are reported through the optional warning delegate.
 */
namespace EasyStorage
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using HGFramework.PureHelpers;

    /// <summary>
    /// Receives the failure text built by AssertMsg; the constructor accepts null, in which case
    /// warnings are dropped.
    /// </summary>
    public delegate void DelegateUserWarning( string szWarning );

    /// <summary>
    /// all classes that read and write file are derived from this class
    /// </summary>
    /// <remarks>
    /// **IMPORTANT GOTCHA: you cannot change the private int PRIVATE_RUNTIME_FILE_OPTIONS_VERSION declared at the top of this class
    /// because that number must always stay the same since it describes the version of the file on disk - don't answer this by switching to protected since the version then needs to be assigned to the file, doing that is the same as explixitly changing the version which is not allowed
    /// </remarks>
    public abstract class StorageBase
    {
        #region Constructor

        /// <summary>
        /// Written as the first Int32 of every saved file; the value read back from that position
        /// is passed to LoadActualData so a derived class can handle older layouts.
        /// </summary>
        readonly int m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION = -1;
        string           m_szContainerName;
        string           m_szFileName;
        IAsyncSaveDevice m_storageDevice;
        /// <summary>
        /// Shared success flag for the current operation, reset to false when one starts, set by
        /// the stream callbacks and read by the completion handlers and by SynchronousLoadSaveData.
        /// </summary>
        bool             m_bSynchronousLoadData;
        /// <summary>
        /// Serializes whole synchronous operations so two callers cannot interleave on the shared
        /// state and flag fields.
        /// </summary>
        readonly object  m_oSynchronousDataLock = new object();
        readonly DelegateUserWarning m_DelegateUserWarning;

        /// <summary>
        /// new an instance and assign it the current options version of the options data
        /// the data must load during app load and save when you close your app
        /// </summary>
        /// <remarks>
        /// **IMPORTANT:  you cannot change the PARAMETER p_iCurrentOptionsVersion int declared at the top of the parameter list
        /// because that number must always stay the same since it describes the version of the file on disk
        /// </remarks>
        protected StorageBase( int p_iCurrentOptionsVersion,
                               string p_szContainerName,
                               string p_szFileName,
                               DelegateUserWarning userWarning )
        {
            m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION = p_iCurrentOptionsVersion;
            m_szContainerName = p_szContainerName;
            m_szFileName = p_szFileName;
            m_DelegateUserWarning = userWarning;
        }

        /// <summary>
        /// Copies only the version, names and warning delegate; device, operation state and success
        /// flag start fresh in the copy.
        /// </summary>
        protected StorageBase( StorageBase o )
        {
            m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION = o.m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION;
            m_szContainerName = o.m_szContainerName;
            m_szFileName = o.m_szFileName;
            m_DelegateUserWarning = o.m_DelegateUserWarning;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Lets a derived class compare its current version with the iFileOptionsVersion it
        /// receives in LoadActualData.
        /// </summary>
        protected int CurrentOptionsVersion
        {
            get
            {
                return m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Polls every 60 ms; both limits are 2,000,000,000 ms (about 23 days), so in practice this
        /// waits until the device finishes.
        /// </summary>
        public bool SynchronousLoad( IAsyncSaveDevice p_storageDevice, bool bAssertOnFail )
        {
            const int PAUSE_BETWEEN_CHECKING_FOR_DATA_MS   = 60;
            const int TIMEOUT_FOR_STORAGE_DEVICE_READY     = 2000000000;  //   2,000,000,000
            const int TIMEOUT_FOR_LOAD_COMPLETION          = 2000000000;  //   2,000,000,000

            return SynchronousLoadSaveData( p_storageDevice,
                                            PAUSE_BETWEEN_CHECKING_FOR_DATA_MS,
                                            TIMEOUT_FOR_STORAGE_DEVICE_READY,
                                            TIMEOUT_FOR_LOAD_COMPLETION,
                                            bAssertOnFail,
                                            bLoadData: true );
        }

        /// <summary>
        /// Use this really sparingly!
        /// Makes the calling thread wait until the asynchronous load and save
        /// process completes on another thread
        /// </summary>
        /// <param name="p_storageDevice"></param>
        /// <param name="bAssertOnFail"></param>
        /// <returns></returns>
        public bool SynchronousSave( IAsyncSaveDevice p_storageDevice, bool bAssertOnFail )
        {
            // Same 60 ms polling and roughly 23-day limits as SynchronousLoad.
            const int PAUSE_BETWEEN_CHECKING_FOR_DATA_MS   = 60;
            const int TIMEOUT_FOR_STORAGE_DEVICE_READY     = 2000000000;  //   2,000,000,000
            const int TIMEOUT_FOR_SAVE_COMPLETION          = 2000000000;  //   2,000,000,000

            return SynchronousLoadSaveData( p_storageDevice,
                                            PAUSE_BETWEEN_CHECKING_FOR_DATA_MS,
                                            TIMEOUT_FOR_STORAGE_DEVICE_READY,
                                            TIMEOUT_FOR_SAVE_COMPLETION,
                                            bAssertOnFail,
                                            bLoadData:false );
        }

        /// <summary>
        /// State becomes LOADING before the load starts, so the poller sees "not done" until
        /// AsynchLoadDataCompleted sets LOAD_READY. The handler is subscribed before LoadAsync is
        /// called, and it removes itself on completion, so repeated loads do not stack
        /// subscriptions.
        /// </summary>
        void AsynchFileLoad( IAsyncSaveDevice p_storageDevice )
        {
            m_eStorageState = OperationState.ESTORAGE_LOADING;
            m_storageDevice = p_storageDevice;
            ConfirmPrivateMember();

            m_bSynchronousLoadData = false;

            m_storageDevice.LoadCompleted += AsynchLoadDataCompleted;

            m_storageDevice.LoadAsync( containerName: m_szContainerName,
                                       fileName: m_szFileName,
                                       fileAction: AsynchronousLoadData );
        }

        /// <summary>
        /// Polled by SynchronousLoadSaveData and true only in LOAD_READY; any other state,
        /// including a SAVE_READY left from an earlier save, reads as not done. The assert fires in
        /// debug builds if polling starts before any operation has moved the state off its default
        /// PENDING.
        /// </summary>
        bool IsLoadData()
        {
            Debug.Assert( m_eStorageState != OperationState.ESTORAGE_PENDING );
            switch ( m_eStorageState )
            {
                case OperationState.ESTORAGE_LOADING:
                    return false;

                case OperationState.ESTORAGE_LOAD_READY:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Save counterpart of IsLoadData: true only once SaveCompleted has set SAVE_READY.
        /// </summary>
        bool IsSaveData()
        {
            Debug.Assert( m_eStorageState != OperationState.ESTORAGE_PENDING );
            switch ( m_eStorageState )
            {
                case OperationState.ESTORAGE_SAVING:
                    return false;

                case OperationState.ESTORAGE_SAVE_READY:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Stream callback given to LoadAsync. A file saved with version 3 passes 3 to
        /// LoadActualData, whatever the current version is. Any exception, such as ReadInt32
        /// hitting the end of a stream shorter than four bytes, reports a warning and leaves the
        /// flag false, so the completion handler deletes the file and sets defaults.
        /// </summary>
        void AsynchronousLoadData( Stream stream )
        {
            BinaryReader r = null;
            m_bSynchronousLoadData = false;
            try
            {
                r = new BinaryReader( stream );
                int iFileOptionsVersion = r.ReadInt32();
                m_bSynchronousLoadData = LoadActualData( r, iFileOptionsVersion );
                if ( !m_bSynchronousLoadData )
                {
                    AssertMsg( "Failed to initialize load" +
                               DescribeFile() +
                               ";defaults used, data will be re-saved" );
                }
                // SafeDispose nulls r, so on success the finally block skips a second dispose; the
                // finally only disposes when an exception skipped this line.
                SafeDispose( ref r );
            }
            catch ( Exception )
            {
                AssertMsg( "Failed to initialize load" +
                           DescribeFile() +
                           ";defaults used, data will be re-saved" );
                m_bSynchronousLoadData = false;
            }
            finally
            {
                if ( r != null )
                {
                    SafeDispose( ref r );
                }
            }
        }

        /// <summary>
        /// For container "Save" and file "a.bin" this yields " (container 'Save', file 'a.bin')",
        /// which is appended to warning text.
        /// </summary>
        string DescribeFile()
        {
            return " (container '" +
                   m_szContainerName +
                   "', file '" +
                   m_szFileName +
                   "')";
        }

        /// <summary>
        /// Deletes the file when the device reported an error or the stream callback did not set
        /// success, and the delete is guarded because the container or file may already be gone.
        /// SetDefaults runs whenever success is false. LOAD_READY is set last, so the polling
        /// thread returns only after the defaults are in place.
        /// </summary>
        void AsynchLoadDataCompleted( object sender, FileActionCompletedEventArgs e )
        {
            bool bAssertAndDeleteInvalidFile = false;
            if( e.Error == null )
            {
                if ( !m_bSynchronousLoadData )
                {
                    bAssertAndDeleteInvalidFile = true;
                    m_bSynchronousLoadData = false;
                }
            }
            else
            {
                bAssertAndDeleteInvalidFile = true;
                m_bSynchronousLoadData = false;
            }

            if ( bAssertAndDeleteInvalidFile )
            {
                try
                {
                    m_storageDevice.Delete( m_szContainerName, m_szFileName );
                    // in case m_szContainerName has already been deleted...
                }
                catch ( Exception )
                {
                }
            }

            if ( !m_bSynchronousLoadData )
            {
                SetDefaults();
            }
            m_storageDevice.LoadCompleted -= AsynchLoadDataCompleted;
            m_eStorageState = OperationState.ESTORAGE_LOAD_READY;
        }

        /// <summary>
        /// Returning false on either timeout leaves any started operation running and its handler
        /// subscribed; the state stays at LOADING or SAVING until the device completes.
        /// </summary>
        bool SynchronousLoadSaveData( IAsyncSaveDevice p_storageDevice,
                                      int              p_iPollTimeInMilliseconds,
                                      int              p_iDeviceReadyTimeoutInMilliseconds,    // timeout in milliseconds - when storage device has not freed up for us to load data in by then give up
                                      int              p_iLoadSaveCompletedTimeoutInMilliseconds,  // timeout in milliseconds
                                      bool bAssertOnFail,
                                      bool bLoadData )
        {
            lock ( m_oSynchronousDataLock )
            {
                // Measures only the wait for the device to become ready.
                Timer oTimer = new Timer();
                while ( !p_storageDevice.IsReady )
                {
                    if ( oTimer.GetElapsedMS() > p_iDeviceReadyTimeoutInMilliseconds )
                    {
                        String szTraceMessage = "Failed to load data after " +
                                                p_iDeviceReadyTimeoutInMilliseconds +
                                                " milliseconds";
                        Debug.Assert( false, szTraceMessage );

                        return false;  // giving up
                    }

                    ThreadWrapped.Sleep( p_iPollTimeInMilliseconds );
                }

                // A fresh timer, so the completion limit counts from starting the load or save and
                // not from the device wait.
                oTimer = new Timer();
                if ( bLoadData )
                {
                    AsynchFileLoad( p_storageDevice );
                }
                else
                {
                    Write( p_storageDevice );
                }
                bool bSuccess = false;
                do
                {
                    // The sleep below also runs on the pass that sees success, so every call lasts
                    // at least one poll interval (60 ms from the public wrappers).
                    bSuccess = bLoadData ? IsLoadData() : IsSaveData();
                    if ( oTimer.GetElapsedMS() > p_iLoadSaveCompletedTimeoutInMilliseconds )
                    {
                        String szTraceMessage = "Failed to load/save data after " +
                                                p_iLoadSaveCompletedTimeoutInMilliseconds +
                                                " milliseconds";
                        Debug.Assert( false, szTraceMessage );

                        return false;  // giving up
                    }

                    //AsynchLoad is another thread so give it a sec 
                    ThreadWrapped.Sleep( p_iPollTimeInMilliseconds );
                } while ( !bSuccess );
                // For a load, true means the operation finished, not that the data was valid; a load
                // that fell back to defaults also ends here. A save returns true only when it wrote.
                return bLoadData || m_bSynchronousLoadData;
            }
        }

        /// <summary>
        /// Save counterpart of AsynchFileLoad: state SAVING first, flag reset so only a SaveData
        /// that finishes writing makes it true, and SaveCompleted subscribed before SaveAsync.
        /// </summary>
        void Write( IAsyncSaveDevice p_storageDevice )
        {
            m_eStorageState = OperationState.ESTORAGE_SAVING;
            m_storageDevice = p_storageDevice;
            ConfirmPrivateMember();

            m_bSynchronousLoadData = false;

            m_storageDevice.SaveCompleted += SaveCompleted;

            m_storageDevice.SaveAsync( containerName: m_szContainerName,
                                       fileName: m_szFileName,
                                       fileAction: SaveData );
        }

        /// <summary>
        /// The layout written here is the Int32 version followed by the derived fields, which is
        /// exactly what AsynchronousLoadData reads back. The flag becomes true only after
        /// SaveActualData and the dispose finish without throwing.
        /// </summary>
        void SaveData( Stream stream )
        {
            BinaryWriter w = null;
            m_bSynchronousLoadData = false;
            try
            {
                w = new BinaryWriter( stream );
                w.Write( m_iPRIVATE_RUNTIME_FILE_OPTIONS_VERSION );
                SaveActualData( w );
                SafeDispose( ref w );
                m_bSynchronousLoadData = true;
            }
            catch ( Exception )
            {
                AssertMsg( "Failed to initialize save" +
                           DescribeFile() +
                           "." );
                m_bSynchronousLoadData = false;
            }
            finally
            {
                if ( w != null )
                {
                    SafeDispose( ref w );
                }
            }
        }

        /// <summary>
        /// Must read fields in the same order SaveActualData writes them. Returning false rejects
        /// the data (for example an unsupported version), which makes the load delete the file and
        /// call SetDefaults.
        /// </summary>
        protected abstract bool LoadActualData( BinaryReader r,
                                                int iFileOptionsVersion );

        protected abstract void SaveActualData( BinaryWriter w );


        /// <summary>
        /// Disposes the writer and nulls the caller's variable, so the finally blocks in SaveData
        /// and AsynchronousLoadData do not dispose it twice.
        /// </summary>
        static void SafeDispose( ref BinaryWriter o )
        {
            o.Dispose();
            o = null;
        }

        static void SafeDispose( ref BinaryReader o )
        {
            o.Dispose();
            o = null;
        }

        /// <summary>
        /// Called from AsynchLoadDataCompleted, on the device's completion path, when a load fails
        /// or is rejected.
        /// </summary>
        public abstract void SetDefaults();

        /// <summary>
        /// PENDING is the field's default value before any operation. LOADING and SAVING are set
        /// when an operation starts, and the two READY values are set by the completion handlers.
        /// </summary>
        enum OperationState
        {
            ESTORAGE_PENDING,
            ESTORAGE_LOADING,
            ESTORAGE_LOAD_READY,
            ESTORAGE_SAVING,
            ESTORAGE_SAVE_READY,
        }

        OperationState m_eStorageState;

        /// <summary>
        /// A device error reports a warning and clears the flag; otherwise the flag keeps what
        /// SaveData set. The handler unsubscribes, then sets SAVE_READY last, so the poller reads
        /// the final flag.
        /// </summary>
        void SaveCompleted( object sender, FileActionCompletedEventArgs e )
        {
            if ( e.Error == null )
            {
                if ( !m_bSynchronousLoadData )
                {
                    m_bSynchronousLoadData = false;
                }
            }
            else
            {
                AssertMsg( "Failed to save" +
                           DescribeFile() +
                           "." );
                m_bSynchronousLoadData = false;
            }

            m_storageDevice.SaveCompleted -= SaveCompleted;
            m_eStorageState = OperationState.ESTORAGE_SAVE_READY;
        }

        void ConfirmPrivateMember()
        {
        }        

        /// <summary>
        /// Forwards the warning text to the delegate when one was supplied; without it, failures
        /// produce no message.
        /// </summary>
        void AssertMsg( string szTraceMessage )
        {
            if (m_DelegateUserWarning != null)
            {
                m_DelegateUserWarning( szTraceMessage );
            }
        }

        #endregion Methods
    }
}
