/*
 * Holds the email settings: whether to send, whether to send for errors only, the addresses,
 * subject, SMTP host and port, TLS and authentication flags, and the user name. Write and Read
 * serialize these ten values in one fixed order through the shared IO helpers, and Equals compares
 * the same ten. The password is neither a field nor part of the stream; two public strings give a
 * keychain account and label.
 */
using System.IO;

namespace Selrinor
{
	public class EmailConfig
	{
		public static string PASSWORD_KEYCHAIN_ACCOUNT = "Arq Email";
		public static string PASSWORD_KEYCHAIN_LABEL = "Arq";
		
		bool sendEmail;
		bool emailErrorsOnly;
		string fromAddress;
		string toAddress;
		string subject;
		string smtpHostname;
		int smtpPort;
		bool useTLS;
		bool smtpServerRequiresAuthentication;
		string username;

		public bool SendEmail {
			get { return sendEmail; }
			set { sendEmail = value; }
		}

		public bool EmailErrorsOnly {
			get { return emailErrorsOnly; }
			set { emailErrorsOnly = value; }
		}

		public string FromAddress {
			get { return fromAddress; }
			set { fromAddress = value; }
		}

		public string ToAddress {
			get { return toAddress; }
			set { toAddress = value; }
		}

		public string Subject {
			get { return subject; }
			set { subject = value; }
		}

		public string SMTPHostname {
			get { return smtpHostname; }
			set { smtpHostname = value; }
		}

		public int SMTPPort {
			get { return smtpPort; }
			set { smtpPort = value; }
		}

		public bool UseTLS {
			get { return useTLS; }
			set { useTLS = value; }
		}

		public bool SMTPServerRequiresAuthentication {
			get { return smtpServerRequiresAuthentication; }
			set { smtpServerRequiresAuthentication = value; }
		}

		public string Username {
			get { return username; }
			set {
				username = value;
			}
		}
		
		
		public void Write(MemoryStream stream) {
			BooleanIO.Write(sendEmail, stream);
			BooleanIO.Write(emailErrorsOnly, stream);
			StringIO.Write(fromAddress, stream);
			StringIO.Write(toAddress, stream);
			StringIO.Write(subject, stream);
			StringIO.Write(smtpHostname, stream);
			// The port is written as an unsigned 32-bit value and Read casts it back to int, so
			// any port from 0 to 65535 round-trips unchanged.
			IntegerIO.WriteUInt32((uint)smtpPort, stream);
			BooleanIO.Write(useTLS, stream);
			BooleanIO.Write(smtpServerRequiresAuthentication, stream);
			StringIO.Write(username, stream);
		}
		
		/// <summary>
		/// Each field is assigned as it is read, so a false return leaves the fields read before
		/// the failure already overwritten.
		/// </summary>
		public bool Read(Stream stream, ref FError error) {
			uint uintSmtpPort = 0;
			if (!BooleanIO.Read(ref sendEmail, stream, ref error) 
				|| !BooleanIO.Read(ref emailErrorsOnly, stream, ref error) 
				|| !StringIO.Read(ref fromAddress, stream, ref error) 
				|| !StringIO.Read(ref toAddress, stream, ref error) 
				|| !StringIO.Read(ref subject, stream, ref error) 
				|| !StringIO.Read(ref smtpHostname, stream, ref error) 
				|| !IntegerIO.ReadUInt32(ref uintSmtpPort, stream, ref error) 
				|| !BooleanIO.Read(ref useTLS, stream, ref error) 
				|| !BooleanIO.Read(ref smtpServerRequiresAuthentication, stream, ref error) 
				|| !StringIO.Read(ref username, stream, ref error)) {
					return false;
			}
			smtpPort = (int)uintSmtpPort;
			return true;
		}
		
		/// <summary>
		/// String fields are compared through Objects.AreEqual, and any argument that is not an
		/// EmailConfig gives false.
		/// </summary>
		public override bool Equals(object obj) {
			EmailConfig ec = obj as EmailConfig;
			if (ec == null) {
				return false;
			}
			if (sendEmail != ec.SendEmail) { return false; }
			if (emailErrorsOnly != ec.EmailErrorsOnly) { return false; }
			if (Objects.AreEqual(fromAddress, ec.FromAddress) == false) { return false; }
			if (Objects.AreEqual(toAddress, ec.ToAddress) == false) { return false; }
			if (Objects.AreEqual(subject, ec.Subject) == false) { return false; }
			if (Objects.AreEqual(smtpHostname, ec.SMTPHostname) == false) { return false; }
			if (smtpPort != ec.SMTPPort) { return false; }
			if (useTLS != ec.UseTLS) { return false; }
			if (smtpServerRequiresAuthentication != ec.SMTPServerRequiresAuthentication) { return false; }
			if (Objects.AreEqual(username, ec.Username) == false) { return false; }
			return true;
		}
		/// <summary>
		/// Uses only sendEmail, which Equals also compares, so equal configs always share a hash
		/// code.
		/// </summary>
		public override int GetHashCode() {
			return sendEmail ? 1 : 0;
		}
	}
}
