/*
 * Loads a game's options from the folder named by the first argument, prints them, and when a
 * volume and a player name follow, stores and saves those. GameOptions supplies the field reading,
 * writing and defaults that StorageBase's synchronous load and save drive against a
 * FolderSaveDevice.
 */
namespace EasyStorage.Example
{
    using System;
    using System.IO;
    using HGFramework.PureHelpers;

    /// <summary>
    /// A game's options, saved under their own version number.
    /// </summary>
    class GameOptions : StorageBase
    {
        const int OPTIONS_VERSION = 1;

        public int    m_iVolume;
        public string m_szPlayerName;

        public GameOptions()
            : base( OPTIONS_VERSION, "Options", "options.dat", szWarning => Console.WriteLine( "warning: " + szWarning ) )
        {
        }

        protected override bool LoadActualData( BinaryReader r, int iFileOptionsVersion )
        {
            // Read in the same order SaveActualData writes; changing one side alone misreads the
            // file.
            m_iVolume = r.ReadInt32();
            m_szPlayerName = r.ReadString();
            // A file of another version yields false, which the tests show becomes a warning,
            // deletion of the file and the defaults.
            return iFileOptionsVersion == OPTIONS_VERSION;
        }

        protected override void SaveActualData( BinaryWriter w )
        {
            w.Write( m_iVolume );
            w.Write( m_szPlayerName );
        }

        public override void SetDefaults()
        {
            m_iVolume = 50;
            m_szPlayerName = "Player";
        }
    }

    class ConsoleLogging : ILogging
    {
        public void Log( string szMessage )
        {
            Console.WriteLine( "log: " + szMessage );
        }
    }

    /// <summary>
    /// Usage: SAVE_FOLDER [VOLUME PLAYER_NAME]
    /// </summary>
    static class Program
    {
        static void Main( string[] args )
        {
            // Set first so device failures reach the console.
            InitEasyStorage.SetLogging( new ConsoleLogging() );
            FolderSaveDevice device = new FolderSaveDevice( args[ 0 ] );

            GameOptions options = new GameOptions();
            options.SynchronousLoad( device, bAssertOnFail: true );
            Console.WriteLine( "volume " + options.m_iVolume + ", player " + options.m_szPlayerName );

            if ( args.Length > 2 )
            {
                // Requires args[1] to parse as an int; with only two arguments nothing is saved.
                options.m_iVolume = int.Parse( args[ 1 ] );
                options.m_szPlayerName = args[ 2 ];
                if ( options.SynchronousSave( device, bAssertOnFail: true ) )
                {
                    Console.WriteLine( "saved volume " + options.m_iVolume + ", player " + options.m_szPlayerName );
                }
            }
        }
    }
}
