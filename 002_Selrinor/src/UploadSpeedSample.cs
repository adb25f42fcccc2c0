/*
 * Holds one reading for UploadSpeedMonitor: the time it was taken and the uploaded count at that
 * time.
 */
namespace Selrinor
{
	public class UploadSpeedSample
	{
		private double timeInterval;
		public double TimeInterval {
			get { return this.timeInterval; }
			set { this.timeInterval = value; }
		}
		
		private ulong uploaded;
		public ulong Uploaded {
			get { return this.uploaded; }
			set { this.uploaded = value; }
		}
	}
}
