using System.IO;

using DrasaVel.ColobotTools.IO;

namespace ColobotDatFilePackerUnpackerApp
{
	/// <summary>
	/// StoreWorker handles the packing of DAT Archive Files
	/// </summary>
	public class StoreWorker : DatWorker
	{
		/// <summary>
		/// The header is written before any payload, so the record offsets must be known before the
		/// first write.
		/// </summary>
		private BinaryWriter mWriter = null;

		// Combined size of all files added to archvie
		private float mArchiveSize = 0f;

		public StoreWorker( string aDatFile, string aDatFolder ) : base( aDatFile, aDatFolder )
		{
		}

		/// <summary>
		/// Perform work, throws exception if something required by
		/// parameter check fails
		/// </summary>
		protected override void Run()
		{
			// After the header this is 4 + 24 × count, e.g. 76 for 3 records.
			int bytesWritten = 0;

			try
			{
				// input folder with content required
				if( !Directory.Exists( mDatFolder ) )
				{
					ShowError( string.Format( "Input folder {0} does not exist!", mDatFolder ), "Folder does not exist" );
					mAbort = true;
					return;
				}
				// from override for existing output file
				if( File.Exists( mDatFile ) )
				{
					if( !AskYesNo( string.Format( "The DAT file {0} exists. Would you like to overwrite it?", mDatFile ), "File already exists" ) )
					{
						OnStatusChange( "Target file already exists!" );
						mAbort = true;
						return;
					}
				}

				// Access output file using CipherStream
				mWriter = new BinaryWriter( new CipherStream( mDatFile, FileMode.OpenOrCreate, FileAccess.Write ) );

				OnStatusChange( "Creating Records and Writing Archive Header..." );
				// Must precede WriteHeader, because the header holds the offsets computed here.
				CreateRecords();
				WriteHeader();

				bytesWritten = (int)mWriter.BaseStream.Position;

				// store all files of the source folder in the archive
				foreach( DatRecord rec in mDatRecords )
				{
					// Read record data from file and write it to the stream
					OnStatusChange( string.Format( "Storing Record: {0}", rec.Key ) );
					rec.ReadPayloadFromFile( mDatFolder );
					rec.WriteRecordToArchive( mWriter );
					bytesWritten += rec.Size;

					OnProgressMilestone( (int)( bytesWritten / mArchiveSize * 100 ) );

					// Clear
					rec.Dispose();

					// abort request received
					if( mAbort ) break;
				} // end foreach record
			}
			finally
			{
				// Cleanup til end
				if( mWriter != null )
					mWriter.Close();
			}
		}

		/// <summary>
		/// Create records with names, sizes and offsets of the files in the input folder
		/// </summary>
		private void CreateRecords()
		{
			// first determine number of files and filenames
			DirectoryInfo dir = new DirectoryInfo( mDatFolder );
			// Only files directly in the folder become records; subfolders are not stored.
			FileInfo[] files = dir.GetFiles();

			mRecordCount = files.Length;
			mDatRecords = new DatRecord[mRecordCount];

			// to copy the data into the output stream the offset of
			// each record must be calculated.

			// Header: record count plus 24 bytes per record
			int offset = ( mRecordCount * 24 ) + 4;
			// Offsets follow the GetFiles order, and records are written in that same array order,
			// so each payload lands at its offset.
			int count = 0;
			// calculate the offsets for all records
			foreach( FileInfo fi in files )
			{
				mDatRecords[count] = new DatRecord( fi, offset );
				offset += mDatRecords[count].Size;
				count++;
			}

			// For 3 files of 100, 101 and 102 bytes: 76 + 303 = 379. The final offset equals the
			// total archive size.
			mArchiveSize = offset;
		}

		/// <summary>
		/// Write Archive Header
		/// </summary>
		private void WriteHeader()
		{
			// Write record count first
			mWriter.Write( mRecordCount );
			// Write all records
			for( int i = 0; i < mRecordCount; i++ )
				mDatRecords[i].WriteRecordHeader( mWriter );
		}
	}

}
