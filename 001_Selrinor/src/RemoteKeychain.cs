/*
 * Implements Keychain by forwarding each operation to an agent over AgentConnection. Every request
 * is a MemoryStream holding the operation name followed by its arguments, written with StringIO
 * and DataIO. The response buffer is checked with ReadResponseHeader before any reply fields are
 * read. A null response or a failed header or field read returns null or false, and error holds
 * whatever the failing call set.
 */
using System.Security.Cryptography;
using System.Net.Sockets;
using System.IO;

namespace Selrinor
{
public class RemoteKeychain : Keychain
{
	public string GetErrorDomain() {
		return "KeychainErrorDomain";
	}
	
	/// <summary>
	/// The write order (name, label, account) and the read order (label, account, password data)
	/// must match what the agent expects. A change on one side breaks the other.
	/// </summary>
	public KeychainItem GetExistingItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error) {
		using (MemoryStream stream = new MemoryStream()) {
			StringIO.Write("Keychain.GetExistingItemWithLabelAndAccount", stream);
			StringIO.Write(theLabel, stream);
			StringIO.Write(theAccount, stream);
			byte[] responseBuf = AgentConnection.ExecuteRequest(stream.ToArray(), ref error);
			if (responseBuf == null) {
				return null;
			}
			using (MemoryStream responseStream = new MemoryStream(responseBuf)) {
				if (!AgentConnection.ReadResponseHeader(responseStream, ref error)) {
					return null;
				}
				string itemLabel = null;
				string itemAccount = null;
				byte[] passwordData = null;
				// The && chain stops at the first failed read, so later fields stay null and error
				// reflects that first failure.
				if (!(
					StringIO.Read(ref itemLabel, responseStream, ref error)
					&& StringIO.Read(ref itemAccount, responseStream, ref error)
					&& DataIO.Read(ref passwordData, responseStream, ref error)
				)) {
					return null;
				}
				// The returned item is built from the reply fields, not from theLabel and
				// theAccount passed in.
				return new KeychainItem(itemLabel, itemAccount, passwordData);
			}
		}
	}
	
	public KeychainItem CreateOrUpdateItem(string theLabel, string theAccount, byte[] thePasswordData, ref FError error) {
		using (MemoryStream stream = new MemoryStream()) {
			StringIO.Write("Keychain.CreateOrUpdateItem", stream);
			StringIO.Write(theLabel, stream);
			StringIO.Write(theAccount, stream);
			// The password bytes follow label and account as the fourth request field.
			DataIO.Write(thePasswordData, stream);
			byte[] responseBuf = AgentConnection.ExecuteRequest(stream.ToArray(), ref error);
			if (responseBuf == null) {
				return null;
			}
			using (MemoryStream responseStream = new MemoryStream(responseBuf)) {
				if (!AgentConnection.ReadResponseHeader(responseStream, ref error)) {
					return null;
				}
				string itemLabel = null;
				string itemAccount = null;
				byte[] passwordData = null;
				if (!(
					StringIO.Read(ref itemLabel, responseStream, ref error)
					&& StringIO.Read(ref itemAccount, responseStream, ref error)
					&& DataIO.Read(ref passwordData, responseStream, ref error)
				)) {
					return null;
				}
				return new KeychainItem(itemLabel, itemAccount, passwordData);
			}
		}
	}
	
	/// <summary>
	/// Success means only that the agent's response header was valid. No reply body is read.
	/// </summary>
	public bool DestroyItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error) {
		using (MemoryStream stream = new MemoryStream()) {
			StringIO.Write("Keychain.DestroyItemWithLabelAndAccount", stream);
			StringIO.Write(theLabel, stream);
			StringIO.Write(theAccount, stream);
			byte[] responseBuf = AgentConnection.ExecuteRequest(stream.ToArray(), ref error);
			if (responseBuf == null) {
				return false;
			}
			using (MemoryStream responseStream = new MemoryStream(responseBuf)) {
				if (!AgentConnection.ReadResponseHeader(responseStream, ref error)) {
					return false;
				}
			}
		}
		return true;
	}

}
}
