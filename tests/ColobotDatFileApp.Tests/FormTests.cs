/*
 * Drives the main window without showing it, reaching its private fields and click handlers
 * through reflection. Field reads a non-public instance field by name, and Text and Click build on
 * it. RunWorker clicks a handler, then pumps window messages until the worker thread has ended and
 * the Store button is enabled again. The facts check the start-up fields, the Peek listing, that
 * the edition radio buttons change CipherStream.mCipher, and a store and extract run through the
 * window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DrasaVel.ColobotTools.IO;
using Xunit;

namespace ColobotDatFilePackerUnpackerApp.Tests
{
    public class FormTests
    {
        static object Field( object aObject, string aName )
        {
            // GetField returns null for a name that is not a non-public instance field, so a
            // renamed control makes the test fail with a NullReferenceException.
            return aObject.GetType().GetField( aName, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( aObject );
        }

        static string Text( ColobotDatFileApp aForm, string aName )
        {
            return ( (TextBox)Field( aForm, aName ) ).Text;
        }

        /// <summary>
        /// Calls the form's click handler aName, as a click on its button does
        /// </summary>
        static void Click( ColobotDatFileApp aForm, string aName )
        {
            // The form itself is passed as sender, with EventArgs.Empty, and the handler runs on
            // the test thread.
            aForm.GetType().GetMethod( aName, BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( aForm, new object[] { aForm, EventArgs.Empty } );
        }

        [Fact]
        public void StartShowsTheIconAndFillsTheFields()
        {
            using ( ColobotDatFileApp form = new ColobotDatFileApp() )
            {
                // The window icon loads 16 pixels wide, and both path fields start filled with
                // default names.
                Assert.Equal( 16, form.Icon.Width );
                Assert.EndsWith( "\\colobot1.dat", Text( form, "mDatFile" ) );
                Assert.EndsWith( "\\colobot1_dat", Text( form, "mDatFolder" ) );
            }
        }

        [Fact]
        public void PeekListsEachRecordInHex()
        {
            string folder = DatTests.MakeFolder( 3 );
            // The archive is written with whatever table is current, and Peek reads it back with
            // the same one.
            DatTests.StartAndWait( new StoreWorker( folder + ".dat", folder ) );
            using ( ColobotDatFileApp form = new ColobotDatFileApp() )
            {
                ( (TextBox)Field( form, "mDatFile" ) ).Text = folder + ".dat";
                Click( form, "mPeek_Click" );
                Assert.Contains( "0000004Ch", Text( form, "mText" ) );
                for ( int i = 0; i < 3; i++ )
                    Assert.Matches( "file" + i + @"\.txt +[0-9A-F]{8}h 000000" + ( 100 + i ).ToString( "X2" ) + "h", Text( form, "mText" ) );
            }
        }

        [Fact]
        public void EditionChoiceSelectsTheCipherTable()
        {
            string folder = DatTests.MakeFolder( 3 );
            using ( ColobotDatFileApp form = new ColobotDatFileApp() )
            {
                try
                {
                    ( (RadioButton)Field( form, "mCeebot" ) ).Checked = true;
                    DatTests.StartAndWait( new StoreWorker( folder + ".dat", folder ) );
                    ( (TextBox)Field( form, "mDatFile" ) ).Text = folder + ".dat";
                    Click( form, "mPeek_Click" );
                    Assert.Contains( "file0.txt", Text( form, "mText" ) );

                    ( (RadioButton)Field( form, "mColobot" ) ).Checked = true;
                    Click( form, "mPeek_Click" );
                    Assert.DoesNotContain( "file0.txt", Text( form, "mText" ) );
                }
                finally
                {
                    // Restores the retail table for the tests that follow.
                    CipherStream.mCipher = CipherStream.mColobotCipher;
                }
            }
        }

        /// <summary>
        /// Clicks aName and pumps the form's messages until its worker is done
        /// </summary>
        static void RunWorker( ColobotDatFileApp aForm, string aName )
        {
            Click( aForm, aName );
            System.Threading.Thread thread = ( (DatWorker)Field( aForm, "mWorker" ) ).Thread;
            DateTime end = DateTime.Now.AddSeconds( 20 );
            // A dead thread is not enough, because the worker's events are handled on the window
            // thread only while messages are pumped. The Store button being enabled again marks
            // that the window has handled the end, and the last DoEvents drains what is left.
            while ( thread.IsAlive || !( (Button)Field( aForm, "mStore" ) ).Enabled )
            {
                Assert.True( DateTime.Now < end, "worker did not end" );
                Application.DoEvents();
            }
            Application.DoEvents();
        }

        [Fact]
        public void StoreAndExtractThroughTheWindow()
        {
            string folder = DatTests.MakeFolder( 3 );
            string target = folder + "_out";
            Directory.CreateDirectory( target );
            using ( ColobotDatFileApp form = new ColobotDatFileApp() )
            {
                // the worker hands its events to the window's thread, which needs the handle
                Assert.NotEqual( IntPtr.Zero, form.Handle );
                // Counts text changes raised off the window thread; zero shows that every status
                // was marshalled to the window.
                int foreignThreadChanges = 0;
                ( (TextBox)Field( form, "mText" ) ).TextChanged += delegate { if ( form.InvokeRequired ) foreignThreadChanges++; };
                ( (TextBox)Field( form, "mDatFile" ) ).Text = folder + ".dat";
                ( (TextBox)Field( form, "mDatFolder" ) ).Text = folder;
                RunWorker( form, "mStore_Click" );
                Assert.EndsWith( "Task Completed Successfuly - Processed 3 Records." + Environment.NewLine, Text( form, "mText" ) );
                // A finished store leaves the progress bar at 100.
                Assert.Equal( 100, ( (ProgressBar)Field( form, "mProgressBar" ) ).Value );
                Assert.True( File.Exists( folder + ".dat" ) );
                Assert.Equal( 0, foreignThreadChanges );

                ( (TextBox)Field( form, "mDatFolder" ) ).Text = target;
                RunWorker( form, "mExtract_Click" );
                Assert.Equal( 3, Directory.GetFiles( target ).Length );
            }
        }
    }
}
