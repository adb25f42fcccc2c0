/*
 * Holds a fixed snapshot of validation state: busy, message, paused and error count. Write outputs
 * the fields in the order boolean, string, boolean, UInt32, and Init reads the same order, so a
 * stream from Write rebuilds an equal snapshot through NewValidationJobStatus.
 */
using System.IO;

namespace Selrinor
{
    public class ValidationJobStatus
    {
        private bool busy;
        private string statusMessage;
        private bool paused;
        private uint errorCount;

        /// <summary>
        /// Returns null if any field fails to read, with error set.
        /// </summary>
        public static ValidationJobStatus NewValidationJobStatus(Stream stream, ref FError error)
        {
            return new ValidationJobStatus().Init(stream, ref error);
        }

        public ValidationJobStatus(bool theBusy, string theStatusMessage, bool thePaused, uint theErrorCount)
        {
            busy = theBusy;
            statusMessage = theStatusMessage;
            paused = thePaused;
            errorCount = theErrorCount;
        }
        /// <summary>
        /// Copies all four values from another snapshot.
        /// </summary>
        public ValidationJobStatus(ValidationJobStatus theVJS)
        {
            busy = theVJS.Busy;
            statusMessage = theVJS.StatusMessage;
            paused = theVJS.Paused;
            errorCount = theVJS.ErrorCount;
        }
        public bool Busy
        {
            get
            {
                return busy;
            }
        }
        public string StatusMessage
        {
            get
            {
                return statusMessage;
            }
        }
        public bool Paused
        {
            get
            {
                return paused;
            }
        }
        public uint ErrorCount
        {
            get
            {
                return errorCount;
            }
        }

        /// <summary>
        /// Used only by NewValidationJobStatus before Init fills the fields.
        /// </summary>
        private ValidationJobStatus()
        {
        }

        /// <summary>
        /// The reads short-circuit; on the first failure the partly filled object is discarded and
        /// null is returned.
        /// </summary>
        private ValidationJobStatus Init(Stream stream, ref FError error)
        {
            if (!BooleanIO.Read(ref busy, stream, ref error) ||
                !StringIO.Read(ref statusMessage, stream, ref error) ||
                !BooleanIO.Read(ref paused, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref errorCount, stream, ref error))
            {
                return null;
            }
            return this;
        }
        public void Write(MemoryStream stream)
        {
            BooleanIO.Write(busy, stream);
            StringIO.Write(statusMessage, stream);
            BooleanIO.Write(paused, stream);
            IntegerIO.WriteUInt32(errorCount, stream);
        }
    }
}
