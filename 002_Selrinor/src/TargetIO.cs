/*
 * Reads and writes a Target as a flat binary record, with the schedule fields inlined between the
 * endpoint and the pre/postflight settings. Read decodes the fields into locals and builds the
 * TargetSchedule and Target only once every read has succeeded; Write emits them in the identical
 * order. Any change to one method's field order or encodings must be mirrored in the other.
 */
using System;
using System.IO;

namespace Selrinor
{
	public class TargetIO
	{
		public static Target Read(Stream stream, ref FError error) 
		{
			string uuid = null;
			string endpoint = null;
			uint scheduleType = 0;
			uint scheduleNumberOfHours = 0;
			uint scheduleMinutesAfterHour = 0;
			uint scheduleBackupHour = 0;
			uint budgetEnforcementHours = 0;
			uint dataValidationIntervalHours = 0;
			bool pauseScheduleDuringWindow = false;
			uint pauseFromHour = 0;
			uint pauseToHour = 0;
			bool runPreflightExe = false;
			string preflightExe = null;
			string preflightExeArgs = null;
			bool runPostflightExe = false;
			string postflightExe = null;
			string postflightExeArgs = null;
			bool budgetEnabled = false;
			uint budgetGB = 0;
			double budgetDollars = 0;
			uint targetType = 0;
			bool useS3IA = false;
			uint awsRequestSignatureVersion = 0;
			// The || chain stops at the first failed read and returns null with error set by that
			// reader; no partial Target is built.
			if (!StringIO.Read(ref uuid, stream, ref error)
				|| !StringIO.Read(ref endpoint, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref scheduleType, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref scheduleNumberOfHours, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref scheduleMinutesAfterHour, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref scheduleBackupHour, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref budgetEnforcementHours, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref dataValidationIntervalHours, stream, ref error)
				|| !BooleanIO.Read(ref pauseScheduleDuringWindow, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref pauseFromHour, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref pauseToHour, stream, ref error)
				|| !BooleanIO.Read(ref runPreflightExe, stream, ref error)
				|| !StringIO.Read(ref preflightExe, stream, ref error)
				|| !StringIO.Read(ref preflightExeArgs, stream, ref error)
				|| !BooleanIO.Read(ref runPostflightExe, stream, ref error)
				|| !StringIO.Read(ref postflightExe, stream, ref error)
				|| !StringIO.Read(ref postflightExeArgs, stream, ref error)
				|| !BooleanIO.Read(ref budgetEnabled, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref budgetGB, stream, ref error)
				|| !DoubleIO.Read(ref budgetDollars, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref targetType, stream, ref error)
				|| !BooleanIO.Read(ref useS3IA, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref awsRequestSignatureVersion, stream, ref error)
				) {
				return null;
			}
			// Write casts the int properties to uint and this cast reverses it, so every int
			// value, negatives included, comes back unchanged in the default unchecked context.
			TargetSchedule schedule = new TargetSchedule((TargetScheduleType)scheduleType, (int)scheduleNumberOfHours, (int)scheduleMinutesAfterHour, (int)scheduleBackupHour, (int)budgetEnforcementHours, (int)dataValidationIntervalHours, pauseScheduleDuringWindow, (int)pauseFromHour, (int)pauseToHour);
			// The stored target type is cast directly rather than re-derived from the endpoint. A
			// malformed endpoint string makes new Uri throw UriFormatException instead of
			// returning null with an error.
			return new Target(uuid, new Uri(endpoint), schedule, budgetEnabled, (int)budgetGB, budgetDollars, (TargetType)targetType, runPreflightExe, preflightExe, preflightExeArgs, runPostflightExe, postflightExe, postflightExeArgs, useS3IA, (int)awsRequestSignatureVersion);
		}
		
		/// <summary>
		/// Takes a MemoryStream, while Read accepts any Stream.
		/// </summary>
		public static void Write(Target target, MemoryStream stream) 
		{
			StringIO.Write(target.UUID, stream);
			// The endpoint is stored in its Uri.ToString() form and parsed back with new Uri in
			// Read.
			StringIO.Write(target.Endpoint.ToString(), stream);
			// The nine schedule values follow in the exact order Read passes them to the
			// TargetSchedule constructor.
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.Type, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.NumberOfHours, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.MinutesAfterHour, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.BackupHour, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.BudgetEnforcementIntervalHours, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.DataValidationIntervalHours, stream);
			BooleanIO.Write(target.TargetSchedule.PauseDuringWindow, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.PauseFromHour, stream);
			IntegerIO.WriteUInt32((uint)target.TargetSchedule.PauseToHour, stream);
			BooleanIO.Write(target.RunPreflightExe, stream);
			StringIO.Write(target.PreflightExe, stream);
			StringIO.Write(target.PreflightExeArgs, stream);
			BooleanIO.Write(target.RunPostflightExe, stream);
			StringIO.Write(target.PostflightExe, stream);
			StringIO.Write(target.PostflightExeArgs, stream);
			BooleanIO.Write(target.BudgetEnabled, stream);
			IntegerIO.WriteUInt32((uint)target.BudgetGB, stream);
			DoubleIO.Write(target.BudgetDollars, stream);
			// The type is written from the property, so a target whose type was passed in
			// explicitly keeps it across a round trip.
			IntegerIO.WriteUInt32((uint)target.TargetType, stream);
			BooleanIO.Write(target.UseS3IA, stream);
			IntegerIO.WriteUInt32((uint)target.AWSRequestSignatureVersion, stream);
		}
	}
}
