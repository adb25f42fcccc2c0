/*
 * Loads and saves the per-computer salt for a target, keeping a local salt.dat copy beside the
 * copy on the target. Reads try the local file first and fall back to the target, writing whatever
 * the target returns into the local file. Saves reject bad salt and skip the write when the target
 * already holds identical bytes; otherwise they write the target first and the local copy after.
 * One shared instance is reached through SharedFactory.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class ArqSaltFactory
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static ArqSaltFactory sharedFactory = new ArqSaltFactory();

		public static ArqSaltFactory SharedFactory
		{
			get
			{
				return sharedFactory;
			}
		}

		public string GetErrorDomain()
		{
			return "ArqSaltFactoryErrorDomain";
		}

		public ArqSalt GetArqSalt(Target theTarget, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			// A missing or unreadable local copy sends the lookup to the target, and the target
			// read then overwrites any error the local read set.
			byte[] data = Streams.SlurpFile(GetLocalPath(theTarget, theComputerUUID), ref error);
			if (data == null)
			{
			  data = GetSaltDataFromTargetConnection(theTarget, theComputerUUID, theTCD, ref error);
			}
			// Data can be null when both sources fail; then null is returned, and error holds
			// the target failure.
			if (data == null)
			{
			  return null;
			}
			return new ArqSalt(theTarget, theComputerUUID, data);
		}

		public bool SaveArqSalt(ArqSalt theArqSalt, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Sanity-check.
			byte[] saltData = theArqSalt.Data;
			// The salt must be exactly 8 bytes; anything else fails with code -1 before any I/O.
			if (saltData.Length != 8)
			{
			  error = new FError(GetErrorDomain(), -1, "can't save arq salt: salt data must be 8 bytes");
			  return false;
			}
			// See if it's all zeroes.
			bool isAllZeros = true;
			for (int i = 0; i < 8; i++)
			{
			  if (saltData[i] != 0)
			  {
				  isAllZeros = false;
				  break;
			  }
			}
			if (isAllZeros)
			{
			  error = new FError(GetErrorDomain(), -1, "can't save arq salt: salt data may not be all zeros");
			  return false;
			}

			// If the salt already exists, skip it.
			bool ret = true;
			byte[] existingSaltData = GetSaltDataFromTargetConnection(theArqSalt.Target, theArqSalt.ComputerUUID, theTCD, ref error);
			// Only a byte-for-byte match skips the write; a failed read of the existing salt leads
			// to a write.
			if (existingSaltData != null && existingSaltData.SequenceEqual(theArqSalt.Data))
			{
			  log.Debug("not replacing salt");
			}
			else
			{
			  TargetConnection tc = TargetConnectionFactory.SharedFactory.NewConnection(theArqSalt.Target);
			  // The && chain stops at the first failure, so the local copy is written only after
			  // the target accepted the salt.
			  ret = tc.SetSaltData(theArqSalt.Data, theArqSalt.ComputerUUID, theTCD, ref error) &&
				  Files.EnsureParentPathExistsForPath(GetLocalPath(theArqSalt.Target, theArqSalt.ComputerUUID), ref error) &&
				  Streams.WriteDataAtomicallyToFile(theArqSalt.Data, GetLocalPath(theArqSalt.Target, theArqSalt.ComputerUUID), ref error);
			}
			return ret;
		}

		private byte[] GetSaltDataFromTargetConnection(Target theTarget, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			TargetConnection tc = TargetConnectionFactory.SharedFactory.NewConnection(theTarget);
			byte[] ret = tc.GetSaltData(theComputerUUID, theTCD, ref error);
			if (ret != null)
			{
				// save it locally
				FError e = null;
				if (!Files.EnsureParentPathExistsForPath(GetLocalPath(theTarget, theComputerUUID), ref e) || !Streams.WriteDataAtomicallyToFile(ret, GetLocalPath(theTarget, theComputerUUID), ref e))
				{
					log.Error("error caching salt data to "+GetLocalPath(theTarget, theComputerUUID)+": "+e);
				}
			}
			return ret;
		}

		private string GetLocalPath(Target theTarget, string theComputerUUID)
		{
			// One salt.dat per target and computer UUID, the same path ArqSalt uses.
			return UserLibrary.GetArqUserLibraryPath() + @"/Cache/" + theTarget.UUID + @"/" + theComputerUUID + @"/salt.dat";
		}
	}
}
