/*
 * Loads, saves and checks a license made of a user name, a key string and a product code, stored
 * as an XML property list in the user library's config folder. GetLocalLicense reads and parses
 * the file and requires all three keys before building an instance. Save writes the three values
 * back after checking that none is null. Verify checks the key's length and the product code's
 * prefix, then splits the key into a hex signature and a two-byte key index. It rebuilds the
 * signed text from user, product code and index, and checks the signature with SHA-1 against an
 * RSA public key held in the code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Selrinor
{
    public class ArqLicense
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Signature length in bytes. The key string holds it as 2 * 128 = 256 hex characters
        /// followed by 4 hex characters of key index, 260 characters in all.
        /// </summary>
        private const int KEY_LENGTH = 128;

        private string licenseUser;
        private string licenseKey;
        private string productCode;

        public static string GetErrorDomain()
        {
            return "ArqLicenseErrorDomain";
        }

        public static ArqLicense GetLocalLicense(ref FError error)
        {
            string path = GetLicenseFilePath();
            using (MemoryStream plistData = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(path, plistData, ref error)) {
                    return null;
                }
                // If the plist cannot be parsed, error is left as set by DictNodeWithXMLData.
                DictNode plist = DictNode.DictNodeWithXMLData(plistData.ToArray(), ref error);
                if (plist == null) {
                    return null;
                }
                // All three keys must be present, so the private constructor can read them without
                // further checks. A missing key yields a -1 error rather than a partial license.
                if (!plist.ContainsKey("licenseUser") || !plist.ContainsKey("licenseKey") || !plist.ContainsKey("productCode")) {
                    error = new FError(GetErrorDomain(), -1, "invalid arq license file");
                    return null;
                }
                return new ArqLicense(plist);
            }
        }

        private ArqLicense(DictNode plist)
        {
            // Only licenseUser is tested here; reading the other two relies on GetLocalLicense
            // having already required all three keys.
            if (plist.ContainsKey("licenseUser")) {
                this.licenseUser = plist.StringNodeForKey("licenseUser").StringValue();
                this.licenseKey = plist.StringNodeForKey("licenseKey").StringValue();
                this.productCode = plist.StringNodeForKey("productCode").StringValue();
            }
        }

        /// <summary>
        /// Takes the three values as given. A null key or product code is caught later, by Save and
        /// by Verify.
        /// </summary>
        public ArqLicense(string theLicenseUser, string theLicenseKey, string theProductCode)
        {
            this.licenseUser = theLicenseUser;
            this.licenseKey = theLicenseKey;
            this.productCode = theProductCode;
        }

        public bool Save(ref FError error)
        {
            // The fields are checked in turn, so the error names the first missing one.
            if (this.licenseUser == null) {
                error = new FError(GetErrorDomain(), -1, "can't save ArqLicense: missing licenseUser");
                return false;
            }
            if (this.licenseKey == null) {
                error = new FError(GetErrorDomain(), -1, "can't save ArqLicense: missing licenseKey");
                return false;
            }
            if (this.productCode == null) {
                error = new FError(GetErrorDomain(), -1, "can't save ArqLicense: missing productCode");
                return false;
            }

            byte[] data = ToPlist().ToXMLData(ref error);
            if (data == null) {
                return false;
            }

            // Creates the config folder if needed, then writes the whole plist through the temp
            // directory in one atomic write.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(GetLicenseFilePath(), ref error)) {
                return false;
            }
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, GetLicenseFilePath(), ref error)) {
                return false;
            }
            return true;
        }

        public bool Verify()
        {
            // The length check comes first so the Substring calls below stay in range. A
            // 260-character key splits into 256 signature characters and 4 index characters.
            if (this.licenseKey == null || this.licenseKey.Length != KEY_LENGTH * 2 + 4) {
                log.Debug("invalid license key");
                return false;
            }
            // A product code without the required prefix fails before any hex parsing or signature
            // work.
            if (this.productCode == null || !this.productCode.StartsWith("arq5")) {
                return false;
            }

            FError error = null;
            byte[] signature = Strings.HexStringToByteArray(this.licenseKey.Substring(0, KEY_LENGTH * 2), ref error);
            if (signature == null) {
                log.Error("failed to parse signature: " + error);
                return false;
            }
            byte[] keyIndexData = Strings.HexStringToByteArray(this.licenseKey.Substring(KEY_LENGTH * 2), ref error);
            if (keyIndexData == null) {
                log.Error("failed to parse key index: " + error);
                return false;
            }
            // Four hex characters should give exactly two bytes; this guard rejects any other
            // result from HexStringToByteArray.
            if (keyIndexData.Length != 2) {
                log.Error("failed to parse 2 bytes for key index");
                return false;
            }
            // Builds the index big-endian: bytes 0x01 and 0x2C give (1 << 8) + 44 = 300.
            int keyIndex = (keyIndexData[0] << 8) + keyIndexData[1];
            // The signed text is the user, a spaced double slash, the product code, a space and
            // the decimal index. Any change to this format makes every existing key fail
            // verification.
            string stringToHash = this.licenseUser + " // " + this.productCode + " " + keyIndex;
            // Modulus bytes of the fixed public key. Only the public half is present, so this code
            // can check signatures but not create them.
            byte[] n = Strings.HexStringToByteArray("A4DE835A8DB8CE5A08019C8922FA27F7AB63954462EDFDDF7A6BCB1E08C5E5D6BF4A3F32E0E8C1D0E99CFC95B66A1DD0F747699047AB9E08BAF61B748B9177CBA3FB902F1AE99DA334FBE013FD2FE99BF731993E1C0F1688C473250AA428E7AA68CC5DCD74607B52E0401AC71A4427E0036EE67A920C28979A750787119DC893", ref error);
            if (n == null) {
                log.Error("failed to parse n: " + error);
                return false;
            }
            // Exponent bytes of the same public key.
            byte[] e = Strings.HexStringToByteArray("010001", ref error);
            if (e == null) {
                log.Error("failed to parse e: " + error);
                return false;
            }

            RSAParameters rsaParameters = new RSAParameters();
            rsaParameters.Modulus = n;
            rsaParameters.Exponent = e;

            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider()) {
                RSA.ImportParameters(rsaParameters);
                byte[] bytesToHash = Encoding.UTF8.GetBytes(stringToHash);
                // VerifyData hashes the UTF-8 bytes with SHA-1 and checks them against the
                // signature using the public key. A different user, product code or index makes
                // the check fail.
                bool verified = RSA.VerifyData(bytesToHash, CryptoConfig.MapNameToOID("SHA1"), signature);
                if (!verified) {
                    log.Debug("failed to verify signature");
                }
                return verified;
            }
        }

        private static string GetLicenseFilePath()
        {
            return UserLibrary.GetArqUserLibraryPath() + "/config/arq_license.plist";
        }

        private DictNode ToPlist()
        {
            // The keys match those that GetLocalLicense requires, so a saved file loads back.
            DictNode ret = new DictNode();
            ret.PutString("licenseUser", this.licenseUser);
            ret.PutString("licenseKey", this.licenseKey);
            ret.PutString("productCode", this.productCode);
            return ret;
        }
    }
}
