/*
 * Holds whether the trial prompt was shown, plus a name and an email address. The fields are
 * written to a stream as a boolean and two strings, and Init reads them back in the same order.
 * Equality compares all three fields.
 */
using System;
using System.IO;

namespace Selrinor
{
    public class TrialUser
    {
        private bool wasPrompted;
        private string fullName;
        private string emailAddress;

        public Boolean WasPrompted
        {
            get
            {
                return wasPrompted;
            }
            set
            {
                this.wasPrompted = value;
            }
        }

        public string FullName
        {
            get
            {
                return fullName;
            }
            set
            {
                fullName = value;
            }
        }

        public string EmailAddress
        {
            get
            {
                return emailAddress;
            }
            set
            {
                emailAddress = value;
            }
        }

        /// <summary>
        /// The reads short-circuit: the first failure returns null, and fields read before it stay
        /// set on this instance.
        /// </summary>
        public TrialUser Init(Stream stream, ref FError error)
        {
            if (!BooleanIO.Read(ref this.wasPrompted, stream, ref error) ||
                !StringIO.Read(ref this.fullName, stream, ref error) ||
                !StringIO.Read(ref this.emailAddress, stream, ref error))
            {
                return null;
            }
            return this;
        }

        public void WriteToStream(MemoryStream stream)
        {
            BooleanIO.Write(this.wasPrompted, stream);
            StringIO.Write(this.fullName, stream);
            StringIO.Write(this.emailAddress, stream);
        }

        /// <summary>
        /// Strings are compared through Objects.AreEqual; a non-TrialUser or null argument is
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            TrialUser that = obj as TrialUser;
            if (that == null)
            {
                return false;
            }
            if (that.wasPrompted != this.wasPrompted)
            {
                return false;
            }
            if (!Objects.AreEqual(that.FullName, this.fullName))
            {
                return false;
            }
            if (!Objects.AreEqual(that.EmailAddress, this.emailAddress))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses only the flag, which equal objects share, so the hash stays consistent with Equals
        /// but takes just two values.
        /// </summary>
        public override int GetHashCode()
        {
            return this.WasPrompted ? 1 : 0;
        }
    }
}
