/*
 * Holds a failed file's path and error message and moves them between a binary stream, a JSON
 * object and a dictionary. NewCommitFailedFile reads the path and then the message, returning null
 * with error set if either read fails.
 */
using System.Collections.Generic;
using log4net;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// Encapsulates the path and error message of a file that could not be committed to an Arq backup set.
    /// </summary>
    public class CommitFailedFile
    {
        private string _path;
        private string _errorMessage;
        
        public static CommitFailedFile NewCommitFailedFile(Stream theStream, ref FError error) {
            string path = null;
            string errorMessage = null;
            if (!StringIO.Read(ref path, theStream, ref error) || !StringIO.Read(ref errorMessage, theStream, ref error)) {
                return null;
            }
            return new CommitFailedFile(path, errorMessage);
        }
        
        public CommitFailedFile(string thePath,
                                string theErrorMessage) {
            _path = thePath;
            _errorMessage = theErrorMessage;
        }
        
        /// <summary>
        /// Reads the keys path and errorMessage, the same names that ToJSON writes.
        /// </summary>
        public CommitFailedFile(JObject json) {
            _path = JObjects.StringValue(json, "path");
            _errorMessage = JObjects.StringValue(json, "errorMessage");
        }

        public string Path {
            get {
                return _path;
            }
        }
        public string ErrorMessage {
            get {
                return _errorMessage;
            }
        }

        #region serialization

        /// <summary>
        /// Leaves path out when it is null, but always adds errorMessage, even when that is null.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            if (_path != null) {
                dict.Add("path", _path);
            }
            dict.Add("errorMessage", _errorMessage);
            return dict;
        }

        /// <summary>
        /// The order must match NewCommitFailedFile: path first, then message.
        /// </summary>
        public void WriteToStream(MemoryStream theStream) {
            StringIO.Write(_path, theStream);
            StringIO.Write(_errorMessage, theStream);
        }

        #endregion
    }
}
