/*
 * Starts loading as soon as it is constructed: a background worker fetches the display buckets for
 * one other computer's target and UUID, then reports back to the source outline controller, which
 * can read the DisplayBuckets and Error properties.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Selrinor {
	/// <summary>
	/// Loads the DisplayBuckets for a single OtherComputer object.
	/// </summary>
	public class OtherComputerLoader {
		OtherComputer otherComputer;
		SourceOutlineController sourceOutlineController;
		BackgroundWorker backgroundWorker;
		List<DisplayBucket> displayBuckets;
		FError myError;

		public OtherComputerLoader (OtherComputer oc, SourceOutlineController theSOC) {
			this.otherComputer = oc;
			this.sourceOutlineController = theSOC;

            this.backgroundWorker = new BackgroundWorker();
            this.backgroundWorker.DoWork += this.DoRun;
            this.backgroundWorker.RunWorkerCompleted += this.RunCompleted;
            this.backgroundWorker.RunWorkerAsync();
		}
		
		public List<DisplayBucket> DisplayBuckets {
			get {
				return this.displayBuckets;
			}
		}

		public FError Error {
			get {
				return this.myError;
			}
		}
		
		/// <summary>
		/// Runs on the worker thread, and GetDisplayBuckets can set myError through the ref
		/// parameter.
		/// </summary>
		public void DoRun (object sender, DoWorkEventArgs doWorkEventArgs) {
			this.displayBuckets = this.GetDisplayBuckets (ref myError);
		}
		
		/// <summary>
		/// If DoRun threw, DisplayBuckets stays null and myError is replaced with an FError
		/// carrying the exception's message. The controller is notified in either case.
		/// </summary>
		public void RunCompleted (object sender, RunWorkerCompletedEventArgs eventArgs) {
			if (eventArgs.Error != null) {
				this.myError = new FError ("OtherComputerLoaderErrorDomain", -1, eventArgs.Error.Message);
			}
			this.sourceOutlineController.OtherComputerLoaderDidFinish (otherComputer, this);
		}
		
		List<DisplayBucket> GetDisplayBuckets (ref FError error) {
			return DisplayBucket.GetDisplayBuckets (otherComputer.Target, otherComputer.UUID, sourceOutlineController, 
				false, ref error);
		}
	}
}
