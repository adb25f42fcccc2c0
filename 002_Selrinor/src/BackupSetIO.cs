/*
 * Serializes a BackupSet as the target, the computer UUID string, a flag and, when the flag is
 * true, the user name and computer name strings. Read consumes the same sequence and returns null
 * as soon as any piece fails, leaving error set by the reader that failed.
 */
using System.IO;
using System.Reflection;


namespace Selrinor {
    public class BackupSetIO {
        public static BackupSet Read(Stream stream, ref FError error) {
            Target target = TargetIO.Read(stream, ref error);
            if (target == null) {
                return null;
            }

            string computerUUID = null;
            if (!StringIO.Read(ref computerUUID, stream, ref error)) {
                return null;
            }

            bool hasUserAndComputer = false;
            if (!BooleanIO.Read(ref hasUserAndComputer, stream, ref error)) {
                return null;
            }

            UserAndComputer uac = null;
            // When the flag is false, nothing more is read and the set gets a null
            // UserAndComputer.
            if (hasUserAndComputer) {
                string username = null;
                string computerName = null;

                if (!StringIO.Read(ref username, stream, ref error)
                    || !StringIO.Read(ref computerName, stream, ref error)) {
                    return null;
                }
                uac = new UserAndComputer(username, computerName);
            }

            return new BackupSet(target, computerUUID, uac);
        }

        /// <summary>
        /// The flag is written from whether UserAndComputer is null, so Read knows whether two more
        /// strings follow.
        /// </summary>
        public static void Write(BackupSet backupSet, MemoryStream stream) {
            TargetIO.Write(backupSet.Target, stream);
            StringIO.Write(backupSet.ComputerUUID, stream);

            UserAndComputer uac = backupSet.UserAndComputer;
            BooleanIO.Write(uac != null, stream);
            if (uac != null) {
                StringIO.Write(uac.UserName, stream);
                StringIO.Write(uac.ComputerName, stream);
            }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
