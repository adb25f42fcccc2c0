/*
 * Runs a byte range of a memory stream through any ICryptoTransform and appends the result to
 * another memory stream. Full input blocks are transformed one at a time, and the short tail goes
 * through TransformFinalBlock. Failures come back as false plus an FError in the
 * "CryptoErrorDomain" domain, not as exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using log4net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Selrinor
{
    public class Crypto
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "CryptoErrorDomain";
        }
        
        /// <summary>
        /// Reads length bytes starting at offset in theInBuffer and writes the output at
        /// theOutBuffer's current position. For example, with a 16-byte input block and length 40,
        /// two blocks (32 bytes) go through TransformBlock and the last 8 bytes go to
        /// TransformFinalBlock.
        /// </summary>
        public static bool TransformData(MemoryStream theInBuffer, long offset, long length, ICryptoTransform transform, MemoryStream theOutBuffer, ref FError error) {
            theInBuffer.Position = offset;
            
            try {
                byte[] inputBuf = new byte[transform.InputBlockSize];
                byte[] outputBuf = new byte[transform.OutputBlockSize];
                
                long cursor = 0;
                // cursor counts bytes consumed since offset, so length - cursor is what is still
                // unread.
                while (length - cursor >= transform.InputBlockSize) {
                    if (theInBuffer.Read(inputBuf, 0, transform.InputBlockSize) != transform.InputBlockSize) {
                        error = new FError(GetErrorDomain(), -1, "unexpected read of less than " + transform.InputBlockSize);
                        return false;
                    }
                    int numBytesWritten = transform.TransformBlock(inputBuf, 0, transform.InputBlockSize, outputBuf, 0);
                    theOutBuffer.Write(outputBuf, 0, numBytesWritten);
                    
                    cursor += transform.InputBlockSize;
                }
                
                // numBytes is always smaller than InputBlockSize here. It can be 0 when length is
                // an exact multiple of the block size.
                long numBytes = length - cursor;
                if (theInBuffer.Read(inputBuf, 0, (int)numBytes) != numBytes) {
                    error = new FError(GetErrorDomain(), -1, "unexpected read of less than " + numBytes);
                    return false;
                }
                // TransformFinalBlock is still called with zero bytes, so the transform can emit
                // whatever it holds back and finish.
                byte[] finalBytes = transform.TransformFinalBlock(inputBuf, 0, (int)numBytes);
                if (finalBytes.Length > 0) {
                    theOutBuffer.Write(finalBytes, 0, finalBytes.Length);
                }
            } catch (Exception e) {
                // Any exception, including those from the transform itself, becomes a false return
                // with the message in error.
                log.Debug("exception in TransformData: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, transform.ToString() + " error: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
