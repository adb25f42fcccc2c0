/*
 * Writes a to-do file under the user library's Cache folder. The writer uses either one shared
 * file or one file per bucket under Cache/<computer UUID>/inprogress/<bucket UUID>/. Truncate
 * resets the file to empty and creates its parent folders; the append methods create no folders
 * themselves. Each append opens its own stream, writes, flushes and disposes it, so no file handle
 * is held between calls.
 */
using System;
using System.Reflection;
using log4net;

namespace Selrinor
{
    public class ToDoFileWriter {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Static so other code can find a bucket's file path without creating a writer.
        /// </summary>
        public static string GetPathForBucket(Bucket theBucket) {
            return UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theBucket.ComputerUUID + "/inprogress/" + theBucket.BucketUUID + "/todo.txt";
        }
        
        private String path;
        
        public ToDoFileWriter() {
            path = UserLibrary.GetArqUserLibraryPath() + "/Cache/todo.txt";
        }
        public ToDoFileWriter(Bucket theBucket) {
            path = GetPathForBucket(theBucket);
        }
        public string GetErrorDomain() {
            return "ToDoFileWriterErrorDomain";
        }
        public bool Truncate(ref FError error) {
            // A failed removal is only logged; the method goes on, and the error it set may be
            // replaced by the next step.
            if (WinFileManager.Instance.ItemExistsAtPath(path) && !WinFileManager.Instance.RemoveItemAtPath(path, ref error)) {
                log.Error("error removing " + path + ": " + error);
            }
            // Short-circuit order matters: the file is touched only after its parent folders
            // exist.
            if (!Files.EnsureParentPathExistsForPath(path, ref error) || !Files.TouchFile(path, ref error)) {
                return false;
            }
            return true;
        }
        public bool AppendPath(string thePath, UInt64 size, ref FError error) {
            System.IO.FileStream outputStream = WinFileManager.Instance.CreateFileOutputStream(path, true, ref error);
            if (outputStream == null) {
                return false;
            }
            using (outputStream) {
                // Each record is the path followed by its size as a UInt64, in that order. If
                // either write fails, the method returns false with error set by that helper, and
                // the using block still disposes the stream.
                if (!StringIO.Write(thePath, outputStream, ref error) || !IntegerIO.WriteUInt64(size, outputStream, ref error)) {
                    return false;
                }
                try {
                    outputStream.Flush();
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, "error flushing ToDo file stream: " + e.Message);
                    return false;
                }
            }
            return true;
        }
        public bool AppendData(byte[] theData, ref FError error) {
            System.IO.FileStream outputStream = WinFileManager.Instance.CreateFileOutputStream(path, true, ref error);
            if (outputStream == null) {
                return false;
            }
            using (outputStream) {
                try {
                    // A null theData throws inside the try and is reported through error with the
                    // same flush message.
                    outputStream.Write(theData, 0, theData.Length);
                    outputStream.Flush();
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, "error flushing ToDo file stream: " + e.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
