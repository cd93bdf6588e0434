/*
 * Tests the archive layer without the window. Helpers build a folder of numbered files and run a
 * DatWorker to its end. The facts check path trimming, the cipher layout, a store-then-extract
 * round trip, an abort requested before start, and record key checks. Tests that swap
 * CipherStream.mCipher put the retail table back in a finally block, so later tests read and write
 * with it, and the assembly attribute below keeps them from running at the same time.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using DrasaVel.ColobotTools.IO;
using DrasaVel.FormValidation;
using Xunit;

// CipherStream.mCipher is static and the edition tests change it
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ColobotDatFilePackerUnpackerApp.Tests
{
    public class DatTests
    {
        /// <summary>
        /// Creates a temporary folder holding aCount small files named file0.txt, file1.txt, ...
        /// </summary>
        internal static string MakeFolder( int aCount )
        {
            // A random name under the temp path keeps separate calls and runs from sharing a
            // folder.
            string folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            Directory.CreateDirectory( folder );
            for ( int i = 0; i < aCount; i++ )
            {
                // File i holds 100 + i bytes, each (b * 7 + i) cut to a byte, so files differ in
                // length and content; in file 2, b = 40 gives 282, stored as 26.
                byte[] data = new byte[100 + i];
                for ( int b = 0; b < data.Length; b++ )
                    data[b] = (byte)( b * 7 + i );
                File.WriteAllBytes( Path.Combine( folder, "file" + i + ".txt" ), data );
            }
            return folder;
        }

        /// <summary>
        /// Starts aWorker and waits for its thread to end
        /// </summary>
        internal static void StartAndWait( DatWorker aWorker )
        {
            aWorker.Start();
            // Join returns false if the thread is still running after 20 seconds, which fails the
            // test instead of hanging it.
            Assert.True( aWorker.Thread.Join( 20000 ), "worker did not end" );
        }

        [Fact]
        public void ValidateFileTrimsTypedPaths()
        {
            TextBox box = new TextBox();
            // Each row is the typed text, then the text expected after validation: surrounding
            // spaces and trailing backslashes go, a bare drive gains its root backslash, and empty
            // input stays empty.
            string[,] cases = { { "  C:\\Games\\Colobot\\\\  ", "C:\\Games\\Colobot" }, { " C: ", "C:\\" }, { "", "" } };
            for ( int i = 0; i < cases.GetLength( 0 ); i++ )
            {
                box.Text = cases[i, 0];
                TextBoxes.ValidateFile( box, new CancelEventArgs() );
                Assert.Equal( cases[i, 1], box.Text );
            }
        }

        [Fact]
        public void CipherStreamKeepsTheCountPlainAndXorsTheRest()
        {
            string path = Path.GetTempFileName();
            byte[] plain = new byte[60];
            for ( int i = 0; i < plain.Length; i++ )
                plain[i] = (byte)i;
            using ( CipherStream stream = new CipherStream( path, FileMode.Create, FileAccess.Write ) )
                stream.Write( plain, 0, plain.Length );

            byte[] raw = File.ReadAllBytes( path );
            // The current table is read instead of a fixed one, so the check follows whatever
            // edition is selected; with the 23-entry retail table, byte 25 is XORed with entry 25
            // % 23 = 2.
            byte[] table = CipherStream.mCipher;
            for ( int p = 0; p < plain.Length; p++ )
                Assert.Equal( p < 4 ? plain[p] : (byte)( plain[p] ^ table[p % table.Length] ), raw[p] );

            using ( BinaryReader reader = new BinaryReader( new CipherStream( path, FileMode.Open ) ) )
            {
                // Seeking past the plain count checks that Read ciphers from the position it
                // starts at, not from zero: byte 30 decodes to 30, and bytes 31 to 34 decode to
                // the little-endian Int32 built from them.
                reader.BaseStream.Position = 30;
                Assert.Equal( plain[30], reader.ReadByte() );
                Assert.Equal( BitConverter.ToInt32( plain, 31 ), reader.ReadInt32() );
            }
        }

        [Fact]
        public void StoreThenExtractGivesTheFolderBack()
        {
            string folder = MakeFolder( 3 );
            string target = folder + "_out";
            Directory.CreateDirectory( target );
            System.Collections.Generic.List<string> statuses = new System.Collections.Generic.List<string>();
            // Store and extraction both read the static field, so they must run under the same
            // table; the demo table makes the round trip use one other than the default.
            CipherStream.mCipher = CipherStream.mColobotDemoCipher;
            try
            {
                // a caller that subscribes well after construction still gets every event
                StoreWorker store = new StoreWorker( folder + ".dat", folder );
                System.Threading.Thread.Sleep( 300 );
                store.StatusChange += delegate( DatWorker aWorker, object aPayload ) { statuses.Add( (string)aPayload ); };
                StartAndWait( store );
                // Only the store worker has a handler, so statuses holds its messages alone.
                StartAndWait( new ExtractionWorker( folder + ".dat", target ) );
            }
            finally
            {
                CipherStream.mCipher = CipherStream.mColobotCipher;
            }
            Assert.Equal( "Creating Records and Writing Archive Header...", statuses[0] );
            Assert.Equal( "Task Completed Successfuly - Processed 3 Records.", statuses[statuses.Count - 1] );
            Assert.Equal( 3, Directory.GetFiles( target ).Length );
            // Each source file must come back byte for byte, under the same name, in the target
            // folder.
            foreach ( string file in Directory.GetFiles( folder ) )
                Assert.Equal( File.ReadAllBytes( file ), File.ReadAllBytes( Path.Combine( target, Path.GetFileName( file ) ) ) );
        }

        [Fact]
        public void AbortedStoreReportsTaskAborted()
        {
            string folder = MakeFolder( 300 );
            string status = null;
            StoreWorker worker = new StoreWorker( folder + ".dat", folder );
            worker.StatusChange += delegate( DatWorker aWorker, object aPayload ) { status = (string)aPayload; };
            // Abort is requested before Start, and the handler keeps only the latest payload, so
            // the assertion checks the last status the worker reports.
            worker.Abort();
            StartAndWait( worker );
            Assert.Equal( "Task ABORTED!", status );
        }

        [Fact]
        public void DatRecordRefusesLongAndClimbingKeys()
        {
            string folder = MakeFolder( 0 );
            // The file name is sixteen characters long, and writing its record header must throw
            // ArgumentException.
            File.WriteAllBytes( Path.Combine( folder, "sixteen_chars.ab" ), new byte[1] );
            DatRecord record = new DatRecord( new FileInfo( Path.Combine( folder, "sixteen_chars.ab" ) ), 28 );
            Assert.Throws<ArgumentException>( () => record.WriteRecordHeader( new BinaryWriter( new MemoryStream() ) ) );

            // A key that climbs out of the target folder must make the payload write fail with
            // IOException.
            record.Key = "..\\x";
            record.Data = new byte[1];
            Assert.Throws<IOException>( () => record.WritePayloadToFile( folder ) );
        }
    }
}
