/*
 * Estimates upload speed from the last 30 samples of a cumulative uploaded count. BytesPerSecond
 * divides the growth between the oldest and newest sample by the time between them, e.g. 1,000,000
 * at 10 and 4,000,000 at 16 gives 500,000.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
	public class UploadSpeedMonitor
	{
		public void AddSample(ulong uploaded) {
			UploadSpeedSample uss = new UploadSpeedSample();
			uss.TimeInterval = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
			uss.Uploaded = uploaded;
			this.samples.Add(uss);
			while (this.samples.Count > 30) {
				this.samples.RemoveAt(0);
			}
		}
		
		public ulong BytesPerSecond {
			get {
				try {
					// Fewer than two samples, or equal timestamps, give 0 instead of dividing by
					// zero.
					if (this.samples.Count < 2) {
						return 0;
					}
					UploadSpeedSample firstSample = this.samples.First();
					UploadSpeedSample lastSample = this.samples.Last();
					if (lastSample.TimeInterval == firstSample.TimeInterval) {
						return 0;
					}
					return (ulong)((double)(lastSample.Uploaded - firstSample.Uploaded) / (lastSample.TimeInterval - firstSample.TimeInterval));
				} catch (Exception) {
					return 0;
				}
			}
		}

		private List<UploadSpeedSample> samples = new List<UploadSpeedSample>();
	}
}
