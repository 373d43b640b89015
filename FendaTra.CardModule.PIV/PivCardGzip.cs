using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;


namespace FendaTra.CardModule.PIV
{
    //--------------------------------------------------------------
    /// <summary>
    /// Facility to compress and decompress data  .
    /// </summary>
    public sealed class PivCardGzip
    {
        //--------------------------------------------------------------
        private const int GZIP_MAX_DECOMPRESSION_FACTOR = 2;

        //--------------------------------------------------------------
        // This function will keep reading until the file is read completely. so there is no
        // chance of non-updated bytes in the buffer.
        //
        // return length of bytes read."
        //--------------------------------------------------------------
        public static int ReadAllBytesFromStream(Stream stream, byte[] buffer)
        {
            // Use this method is used to read all bytes from a stream.         
            int offset = 0;
            int totalCount = 0;
            while (true)
            {
                int count = Math.Min(100, buffer.Length - offset);
                if (count == 0)
                {
                    if (stream.ReadByte() != -1)
                    {
                        throw new ArgumentException("buffer too small.");
                    }
                    break;
                }
                int bytesRead = stream.Read(buffer, offset, count);

                if (bytesRead == 0)
                {
                    break;
                }
                offset += bytesRead;
                totalCount += bytesRead;
            }
            return totalCount;
        }

        //--------------------------------------------------------------
        public static byte[] Compress(string fileName)
        {
            try
            {
                //only file name needs to be passed.
                if (fileName == null)
                {
                    throw new ArgumentNullException("Calling Compress with null argument");
                }
                if (fileName.Length < 5)
                {
                    throw new ArgumentException("invalid data input." + fileName);
                }
                //read the data from file name
                FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] bytes = new byte[file.Length];
                int read = file.Read(bytes, 0, bytes.Length);
                if (read != bytes.Length)
                {
                    file.Close();
                    return null;
                }
                file.Close();

                //Apply compression now
                MemoryStream ms = new MemoryStream();
                GZipStream csStream = new GZipStream(ms, CompressionMode.Compress, true);
                csStream.Write(bytes, 0, bytes.Length);
                csStream.Close();
                ms.Position = 0;
                return ms.ToArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        //--------------------------------------------------------------
        public static byte[] Decompress(byte[] compressedData)
        {
            try
            {
                if (compressedData == null)
                {
                    throw new ArgumentNullException("Calling Decompress with null argument");
                }
                if (compressedData.Length < 8)
                {
                    throw new ArgumentException("invalid data input.");
                }
                if (compressedData[0x00] != 0x1F) //byte[0] is 1F and byte[1] is 8B
                {
                    throw new ArgumentException("Decompress: invalid GZIP header. ");
                }

                MemoryStream compData = new MemoryStream(compressedData);

                //Reader for zip container
                GZipStream srStream = new GZipStream(compData, CompressionMode.Decompress);
                compData.Position = 0;
                // The last four bytes of a gzip member hold the original size (ISIZE), which can be
                // more than the factor allows for data that compresses well.
                byte[] retData = new byte[Math.Max(compressedData.Length * GZIP_MAX_DECOMPRESSION_FACTOR, BitConverter.ToInt32(compressedData, compressedData.Length - 4))];
                int bytesRead = PivCardGzip.ReadAllBytesFromStream(srStream, retData);
                Array.Resize(ref retData, bytesRead);
                srStream.Close();
                return retData;
            }
            catch (System.Exception)
            {
            }

            return null;
        }
    }
}
