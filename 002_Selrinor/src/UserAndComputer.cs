/*
 * Pairs a user name with a computer name, by default taken from the current process environment.
 * InitWithXMLData reads the pair from an XML plist under "userName" and "computerName", and
 * ToXMLData writes the same keys.
 */
using System;

namespace Selrinor
{
    public class UserAndComputer
    {
        private string userName;
        private string computerName;

        public UserAndComputer()
        {
            userName = System.Environment.UserName;
            computerName = System.Environment.MachineName;
        }

        public UserAndComputer(string theUserName, string theComputerName)
        {
            userName = theUserName;
            computerName = theComputerName;
        }

        /// <summary>
        /// Returns null if the XML cannot be parsed; otherwise it overwrites both fields of this
        /// instance.
        /// </summary>
        public UserAndComputer InitWithXMLData(byte[] theXMLData, ref FError error)
        {
            DictNode plist = DictNode.DictNodeWithXMLData(theXMLData, ref error);
            if (plist == null)
            {
                return null;
            }
            userName = plist.StringNodeForKey("userName").StringValue();
            computerName = plist.StringNodeForKey("computerName").StringValue();
            return this;
        }

        public string UserName
        {
            get
            {
                return userName;
            }
        }
        
        public string ComputerName
        {
            get
            {
                return computerName;
            }
        }

        /// <summary>
        /// The error from ToXMLData is discarded, so callers see only the returned bytes.
        /// </summary>
        public byte[] ToXMLData()
        {
            DictNode plist = new DictNode();
            plist.PutString("userName", UserName);
            plist.PutString("computerName", ComputerName);
            FError error = null;
		    return plist.ToXMLData(ref error);
        }
    }
}
