using System;
using System.IO;
using System.Text;

namespace ColobotDatFilePackerUnpackerApp
{
	/// <summary>
	/// Contains information about a record in CBOT format .DAT Archive files
	/// <remarks>
	/// Only filenames (or keys) up to 15chars (+ terminating char) are supported!
	/// 
	/// ReadRecord does not restoring the stream position. That means:
	///    - If first call of ReadRecord and StreamPosition is we start with
	///      the first record 
	///    - If we call multiple times ReadRecord each call will read next
	///      record in archive!
	///    - Calls to WriteRecord results in writing multiple record to 
	///      different positions in the Archive!
	/// </remarks>
	/// </summary>
	public class DatRecord : System.IDisposable, System.IComparable
	{
		/// <summary>
		/// This constructor is used load the record information from a Archive
		/// 
		/// <param name="aArchiveReader">BinaryReader of the input DataStream</param>
		/// </summary>
		public DatRecord( BinaryReader aArchiveReader )
		{
			// Filename
			Key = GetSZ( aArchiveReader.ReadBytes( 16 ) );
			// Offset in Archive
			Offset = aArchiveReader.ReadInt32();
			// Filesize
			Size = aArchiveReader.ReadInt32();
		}

		/// <summary>
		/// This constructor is used to create a new record in the archive
		/// 
		/// <param name="aFileInfo">FileInfo of the file to create</param>
		/// <param name="aOffset">Hard file offeset</param>
		/// </summary>
		public DatRecord( FileInfo aFileInfo, int aOffset )
		{
			// Filename
			Key = aFileInfo.Name;
			// Get Size of File
			Size = (int)aFileInfo.Length;
			// Hard File Offset
			Offset = aOffset;
		}

		/// <summary>
		/// Writes the 24-byte table entry: the key zero-terminated in 16 bytes, then the Int32
		/// offset and the Int32 size. Keys longer than 15 characters throw ArgumentException before
		/// anything is written.
		/// </summary>
		public void WriteRecordHeader( BinaryWriter aWriter )
		{
			// get the buffer from the key string, 
			// if string it to long an exception is thrown
			byte[] keyBuffer = new byte[16];
			SetSZ( Key, keyBuffer );
			// write key
			aWriter.Write( keyBuffer );
			// write offset
			aWriter.Write( Offset );
			// write size
			aWriter.Write( Size );
		}

		/// <summary>
		/// reads data associated with the current record from the archive stream
		/// <param name="aArchiveReader">BinaryReader of the input DataStream</param>
		/// </summary>
		public void ReadRecordFromArchive( BinaryReader aArchiveReader )
		{
			// load data from archive
			aArchiveReader.BaseStream.Position = Offset;
			// ReadBytes returns fewer than Size bytes if the stream ends first, so Data can be
			// shorter than Size.
			Data = aArchiveReader.ReadBytes( Size );
		}

		public void WriteRecordToArchive( BinaryWriter aArchiveWriter )
		{
			// write data to archive
			aArchiveWriter.BaseStream.Position = Offset;
			// Data must already be loaded, and the write lands at Offset regardless of the current
			// position.
			aArchiveWriter.Write( Data );
		}

		public void WritePayloadToFile( string aPath )
		{
			// Check that path ends with a backslash
			if( !aPath.EndsWith( "\\" ) )
				aPath += "\\";

			// append filename and make sure it stays inside the target folder
			string baseFolder = Path.GetFullPath( aPath );
			// GetFullPath resolves ".." in the key. With folder C:\out\ and key "..\x", the result
			// C:\x fails the prefix test. The length test rejects a key that resolves to the
			// folder itself.
			aPath = Path.GetFullPath( aPath + Key );
			if( !aPath.StartsWith( baseFolder, StringComparison.OrdinalIgnoreCase ) || aPath.Length == baseFolder.Length )
				throw new IOException( string.Format( "Key [{0}] does not name a file inside the target folder", Key ) );

			// Write Payload
			BinaryWriter writer = new BinaryWriter( new FileStream( aPath, FileMode.Create, FileAccess.Write ) );
			writer.Write( Data );
			writer.Close();
		}

		public void ReadPayloadFromFile( string aPath )
		{
			// Check that path ends with a backslash
			if( !aPath.EndsWith( "\\" ) )
				aPath += "\\";

			// append filename
			aPath += Key;

			// Read Payload
			BinaryReader reader = new BinaryReader( new FileStream( aPath, FileMode.Open, FileAccess.Read ) );
			// Reads at most Size bytes, the length recorded when the record was built, so a file
			// changed since then yields truncated or short data.
			Data = reader.ReadBytes( Size );
			reader.Close();
		}

		/// <summary>
		/// Reads a string from a byte buffer that is terminated with a 0x00 value.
		/// </summary>
		/// <param name="aBuffer">The buffer holding the data to be extracted</param>
		/// <returns>String</returns>
		protected string GetSZ( byte[] aBuffer )
		{
			// Stops at the first zero byte or after all 16 bytes.
			StringBuilder result = new StringBuilder();

			for( int i = 0; i < aBuffer.Length; i++ )
			{
				if( aBuffer[i] > 0 )
					result.Append( (char)aBuffer[i] );
				else break;
			}

			return result.ToString();
		}

		/// <summary>
		/// Writes a string into a byte buffer that is terminated with a 0x00 value.
		/// </summary>
		/// <param name="aString">The string that is to be written</param>
		/// <param name="aBuffer">The buffer that will be written to</param>
		protected void SetSZ( string aString, byte[] aBuffer )
		{
			//ensure buffer can hold string plus delimiter
			if( aString.Length + 1 > aBuffer.Length )
				throw new ArgumentException( string.Format( "Buffer is to small to hold string - Key [{0}] is to long! limit of {1} chars", aString, ( aBuffer.Length - 1 ) ) );

			//copy the chars and terminate with a 0x00 value
			int i = 0;
			// Each char is cast to a byte, which keeps only its low 8 bits. A 15-character key
			// fills bytes 0..14 and the terminator goes in byte 15.
			foreach( char c in aString )
				aBuffer[i++] = (byte)c;
			aBuffer[i] = 0;
		}

		#region IDisposable Members

		/// <summary>
		/// Only drops references, since no stream is held.
		/// </summary>
		public void Dispose()
		{
			Key = null;
			Data = null;
		}

		#endregion
		#region Comparer

		/// <summary>
		/// Records sort by archive offset. A non-DatRecord argument fails the cast.
		/// </summary>
		public int CompareTo( object obj )
		{
			DatRecord arhRec = (DatRecord)obj;
			return Offset.CompareTo( arhRec.Offset );
		}

		#endregion

		// Filename in the Archive
		public string Key = null;
		public byte[] Data = null;

		// Info section
		public int Offset = -1;
		/// <summary>
		/// Offset and Size stay at -1 until a constructor sets them.
		/// </summary>
		public int Size = -1;
	}
}
