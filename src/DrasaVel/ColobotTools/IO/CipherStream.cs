using System;
using System.IO;

namespace DrasaVel.ColobotTools.IO
{
    /// <summary>
    /// FileStream on a CBOT format .DAT Archive: every byte after the plain
    /// record count (the first 4 bytes) is XORed with mCipher[position % length]
    /// </summary>
    public class CipherStream : FileStream
    {

        public CipherStream( string aPath, FileMode aMode ) : base( aPath, aMode ) { }

        public CipherStream( string aPath, FileMode aMode, FileAccess aAccess ) : base( aPath, aMode, aAccess ) { }

        public override int Read( byte[] aBuffer, int aOffset, int aCount )
        {
            // Taken before base.Read advances it, because each byte's key depends on its file
            // position.
            long position = Position;
            int read = base.Read( aBuffer, aOffset, aCount );
            Cipher( aBuffer, aOffset, read, position );
            return read;
        }

        public override int ReadByte()
        {
            byte[] data = new byte[1];
            // Routed through Read so that single bytes are deciphered too; 0 bytes read means end
            // of stream (-1).
            return Read( data, 0, 1 ) == 1 ? data[0] : -1;
        }

        public override void Write( byte[] aBuffer, int aOffset, int aCount )
        {
            // cipher a copy, the caller's buffer stays unchanged
            byte[] data = new byte[aCount];
            Array.Copy( aBuffer, aOffset, data, 0, aCount );
            // Position is taken before base.Write advances it.
            Cipher( data, 0, aCount, Position );
            base.Write( data, 0, aCount );
        }

        public override void WriteByte( byte aValue )
        {
            Write( new byte[] { aValue }, 0, 1 );
        }

        /// <summary>
        /// XORs the bytes that stand at file position aPosition and on with the cipher table
        /// </summary>
        private static void Cipher( byte[] aBuffer, int aOffset, int aCount, long aPosition )
        {
            for ( int i = 0; i < aCount; i++ )
            {
                // Bytes 0..3 hold the record count and stay plain. With a 23-byte table, the byte
                // at position 30 uses mCipher[7].
                if ( aPosition + i >= 4 )
                    aBuffer[aOffset + i] ^= mCipher[( aPosition + i ) % mCipher.Length];
            }
        }

        public static byte[] mColobotCipher = { 0x85, 0x91, 0x73, 0xcf, 0xa2, 0xbb, 0xf4, 0x77, 0x58, 0x39, 0x37, 0xfd, 0x2a, 0xcc, 0x5f, 0x55, 0x96, 0x90, 0x07, 0xcd, 0x11, 0x88, 0x21 };
        public static byte[] mColobotDemoCipher = { 0x85, 0x91, 0x77, 0xcf, 0xa3, 0xbb, 0xf4, 0x77, 0x58, 0x39, 0x37, 0xfd, 0x2a, 0xcc, 0x7f, 0x55, 0x96, 0x80, 0x07, 0xcd, 0x11, 0x88, 0x21, 0x44, 0x17, 0xee, 0xf0 };
        public static byte[] mCeebotCipher = { 0x72, 0x91, 0x37, 0xdf, 0xa1, 0xcc, 0xf5, 0x67, 0x53, 0x40, 0xd3, 0xed, 0x3a, 0xbb, 0x5e, 0x43, 0x67, 0x9a, 0x0c, 0xed, 0x33, 0x77, 0x2f, 0xf2, 0xe3, 0x42, 0x11, 0x5e, 0xc2 };
        // no public source gives the Russian 1.3 table: the retail one stands in for it
        public static byte[] mColobot13RussianCipher = mColobotCipher;

        // the table in use, retail until a game edition is chosen
        public static byte[] mCipher = mColobotCipher;

    }
}
