/*
 * Exercises StorageBase's synchronous save and load through a real FolderSaveDevice rooted in a
 * fresh temporary folder. xUnit builds a new instance per test, so each test gets its own root and
 * warning list, and Dispose removes the folder and clears the shared logger. The Options subclass
 * records the version it was handed and returns a settable result, letting tests reach the
 * round-trip, missing-file, rejected or truncated file, and device-failure paths.
 */
namespace EasyStorage.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using HGFramework.PureHelpers;
    using Xunit;

    /// <summary>
    /// One class, so the tests that touch the shared LogHub.Log never run in parallel.
    /// </summary>
    public class StorageBaseTests : IDisposable
    {
        #region Helpers

        const string CONTAINER = "Options";
        const string FILE = "options.dat";

        class Options : StorageBase
        {
            public int m_iVolume;
            public string m_szName;
            public int m_iLoadedVersion = -1;
            /// <summary>
            /// Setting this to false makes the loader reject the file, which drives the bad-file
            /// path.
            /// </summary>
            public bool m_bLoadResult = true;

            public Options( int p_iVersion, List<string> warnings )
                : base( p_iVersion, CONTAINER, FILE, szWarning => warnings.Add( szWarning ) )
            {
            }

            protected override bool LoadActualData( BinaryReader r, int iFileOptionsVersion )
            {
                m_iLoadedVersion = iFileOptionsVersion;
                m_iVolume = r.ReadInt32();
                m_szName = r.ReadString();
                return m_bLoadResult;
            }

            protected override void SaveActualData( BinaryWriter w )
            {
                w.Write( m_iVolume );
                w.Write( m_szName );
            }

            public override void SetDefaults()
            {
                m_iVolume = 50;
                m_szName = "Player";
            }
        }

        class ListLogging : ILogging
        {
            public readonly List<string> m_messages = new List<string>();

            public void Log( string szMessage )
            {
                // Log is called from the device's worker thread, so additions are locked.
                lock ( m_messages )
                {
                    m_messages.Add( szMessage );
                }
            }
        }

        readonly string m_szRoot = Path.Combine( Path.GetTempPath(), "EasyStorageTests", Guid.NewGuid().ToString( "N" ) );
        readonly List<string> m_warnings = new List<string>();

        string FilePath
        {
            get
            {
                return Path.Combine( m_szRoot, CONTAINER, FILE );
            }
        }

        public void Dispose()
        {
            // LogHub.Log is static and outlives the instance; clearing it keeps one test's logger
            // from catching another test's messages.
            InitEasyStorage.SetLogging( null );
            if ( Directory.Exists( m_szRoot ) )
            {
                Directory.Delete( m_szRoot, true );
            }
        }

        #endregion Helpers

        #region Tests

        [Fact]
        public void SaveThenLoadRestoresValuesAndFileVersion()
        {
            FolderSaveDevice device = new FolderSaveDevice( m_szRoot );
            Options saved = new Options( 3, m_warnings ) { m_iVolume = 80, m_szName = "Alice" };
            Assert.True( saved.SynchronousSave( device, bAssertOnFail: true ) );

            // Version 4 differs from the saved 3 on purpose: the loader must be handed the file's
            // version, not the object's.
            Options loaded = new Options( 4, m_warnings );
            Assert.True( loaded.SynchronousLoad( device, bAssertOnFail: true ) );

            Assert.Equal( 80, loaded.m_iVolume );
            Assert.Equal( "Alice", loaded.m_szName );
            Assert.Equal( 3, loaded.m_iLoadedVersion );
            // The first four bytes of the file hold the version written at save time, read here as
            // an Int32.
            Assert.Equal( 3, BitConverter.ToInt32( File.ReadAllBytes( FilePath ), 0 ) );
            Assert.Empty( m_warnings );
        }

        [Fact]
        public void LoadWithNoFileUsesDefaults()
        {
            Options options = new Options( 1, m_warnings );
            // Nothing has been saved under this root, so the test expects the missing-file path to
            // report success and apply SetDefaults.
            Assert.True( options.SynchronousLoad( new FolderSaveDevice( m_szRoot ), bAssertOnFail: true ) );

            Assert.Equal( 50, options.m_iVolume );
            Assert.Equal( "Player", options.m_szName );
        }

        [Theory]
        [InlineData( false )]
        [InlineData( true )]
        public void LoadOfBadFileWarnsDeletesAndUsesDefaults( bool bCutShort )
        {
            FolderSaveDevice device = new FolderSaveDevice( m_szRoot );
            Options saved = new Options( 1, m_warnings ) { m_iVolume = 80, m_szName = "Alice" };
            Assert.True( saved.SynchronousSave( device, bAssertOnFail: true ) );
            if ( bCutShort )
            {
                // Two bytes are too short even for the four-byte version at the start of the file.
                File.WriteAllBytes( FilePath, new byte[] { 1, 0 } );
            }

            // m_bLoadResult is false in both cases, so without the cut the failure comes from the
            // loader's false return.
            Options loaded = new Options( 1, m_warnings ) { m_bLoadResult = false };
            Assert.True( loaded.SynchronousLoad( device, bAssertOnFail: true ) );

            string szWarning = Assert.Single( m_warnings );
            Assert.Contains( CONTAINER, szWarning );
            Assert.Contains( FILE, szWarning );
            Assert.False( File.Exists( FilePath ) );
            Assert.Equal( 50, loaded.m_iVolume );
            Assert.Equal( "Player", loaded.m_szName );
        }

        [Fact]
        public void SetLoggingReceivesDeviceFailures()
        {
            ListLogging log = new ListLogging();
            InitEasyStorage.SetLogging( log );
            FolderSaveDevice device = new FolderSaveDevice( m_szRoot );
            // The root exists but the container does not, so the load fails on a missing file: the
            // device logs it, yet the load succeeds on defaults without a warning.
            Directory.CreateDirectory( m_szRoot );

            Assert.True( new Options( 1, m_warnings ).SynchronousLoad( device, bAssertOnFail: true ) );

            // A root that is a file makes the save fail too; the wait must still end, with false and a warning.
            string szBlocked = Path.Combine( m_szRoot, "blocked" );
            File.WriteAllText( szBlocked, "" );
            // The device root is the file itself, so Directory.CreateDirectory for its container
            // throws before any data is written.
            Assert.False( new Options( 1, m_warnings ).SynchronousSave( new FolderSaveDevice( szBlocked ), bAssertOnFail: true ) );
            Assert.Contains( CONTAINER + "', file '" + FILE, Assert.Single( m_warnings ) );

            // The test expects one log message per failed device operation, the load's before the
            // save's.
            Assert.Equal( 2, log.m_messages.Count );
            Assert.StartsWith( "Load", log.m_messages[ 0 ] );
            Assert.StartsWith( "Save", log.m_messages[ 1 ] );
            Assert.All( log.m_messages, szMessage => Assert.Contains( CONTAINER + "', file '" + FILE, szMessage ) );
        }

        #endregion Tests
    }
}
