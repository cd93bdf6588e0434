using System.IO;

using DrasaVel.ColobotTools.IO;

namespace ColobotDatFilePackerUnpackerApp
{
	/// <summary>
	/// ExtractionWorker handles the unpacking of DAT Archive Files
	/// </summary>
	public class ExtractionWorker : DatWorker
	{
		// Reader that holds the archive file open
		private BinaryReader mReader = null;

		public ExtractionWorker( string aDatFile, string aDatFolder ) : base( aDatFile, aDatFolder )
		{
		}

		/// <summary>
		/// Runs extraction of data files form the archive and
		/// saves them into the target folder
		/// </summary>
		protected override void Run()
		{
			// Starts at the end of the header once that is read, so the header bytes count toward
			// progress.
			int bytesRead = 0;
			// A float, so the progress division is not integer division.
			float allBytes = 0f;

			try
			{
				// Input file must exist of course
				if( !File.Exists( mDatFile ) )
				{
					OnStatusChange( string.Format( "Input file {0} does not exist!", mDatFile ) );
					ShowError( string.Format( "Input file {0} does not exist!", mDatFile ), "File does not exist" );
					// Set before returning, so StartRun reports the task as aborted. The finally
					// block still runs, with mReader null.
					mAbort = true;
					return;
				}
				// Create target folder, if required
				if( !Directory.Exists( mDatFolder ) )
				{
					if( AskYesNo( string.Format( "The Directory {0} does not exist. Would you like to create it?", mDatFolder ), "Directory does not exist" ) )
						Directory.CreateDirectory( mDatFolder );
					else
					{
						this.OnStatusChange( "Target directory does not exist!" );
						mAbort = true;
						return;
					}
				}

				// Access input file using CipherStream
				mReader = new BinaryReader( new CipherStream( mDatFile, FileMode.Open ) );

				// For 3 records of 100, 101 and 102 bytes, the length is 76 + 303 = 379. After the
				// first record, progress is (76 + 100) / 379 → 46.
				allBytes = mReader.BaseStream.Length;

				OnStatusChange( "Reading Archive Header..." );
				ReadHeader();

				bytesRead = (int)mReader.BaseStream.Position;

				// extract all files and write it to the target folder
				foreach( DatRecord rec in mDatRecords )
				{
					// Retrieve record data from stream
					OnStatusChange( string.Format( "Extracting Record: {0}", rec.Key ) );
					// Each record reads its payload from the archive after all header entries have
					// been read, so the stream is already past the header.
					rec.ReadRecordFromArchive( mReader );
					rec.WritePayloadToFile( mDatFolder );
					bytesRead += rec.Size;

					OnProgressMilestone( (int)( bytesRead / allBytes * 100 ) );

					// Clear
					rec.Dispose();

					// abort request received
					if( mAbort )	break;
				} // end foreach record
			}
			finally
			{
				// Cleanup til end
				if( mReader != null )
					mReader.Close();
			}
		}

		/// <summary>
		/// Read archive header from current position in stream
		/// </summary>
		private void ReadHeader()
		{
			// The count is the plain first 4 bytes. A negative value makes the array allocation
			// throw, which StartRun reports as an abort. Zero extracts nothing.
			mRecordCount = mReader.ReadInt32();
			mDatRecords = new DatRecord[mRecordCount];
			for( int i = 0; i < mRecordCount; i++ )
				mDatRecords[i] = new DatRecord( mReader );
		}
	}
}
