/*
 * Groups a backup target, a computer UUID and an optional user-and-computer record into one value
 * that BackupSetIO reads and writes. All three are set only by the constructor and exposed through
 * getters. UserAndComputer may be null, and BackupSetIO records that case with a flag.
 */
using System.Reflection;

using Renci.SshNet;

namespace Selrinor {
    public class BackupSet {
        public BackupSet(Target theTarget, string theComputerUUID, UserAndComputer theUAC) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            this.uac = theUAC;
        }

        public string ErrorDomain {
            get {
                return "BackupSetErrorDomain";
            }
        }
        public Target Target {
            get {
                return this.target;
            }
        }
        public string ComputerUUID {
            get {
                return this.computerUUID;
            }
        }
        public UserAndComputer UserAndComputer {
            get {
                return this.uac;
            }
        }

        private Target target;
        private string computerUUID;
        private UserAndComputer uac;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
