/*
 * Holds one process-wide pause setting: a UTC resume time, where "paused" means that time is still
 * in the future. Every read and write locks the single instance. SetResumeDate notifies each
 * listener while it still holds the lock, so a listener on that thread can read the new values
 * through the lock-taking properties.
 */
using Selrinor;
using log4net;
using System;
using System.Collections.Generic;

namespace Selrinor {
    public class PauseConfig {
        private static PauseConfig pauseConfig = new PauseConfig();
        public static PauseConfig SharedPauseConfig {
            get {
                return pauseConfig;
            }
        }
        private DateTime resumeDate;
        private HashSet<PauseConfigChangeListener> changeListeners;

        private PauseConfig() {
            // Starts at the earliest possible date, so IsPaused stays false until a later time is
            // set.
            this.resumeDate = DateTime.MinValue.ToUniversalTime();
            this.changeListeners = new HashSet<PauseConfigChangeListener>();
        }
        public DateTime ResumeDate {
            get {
                lock (this) {
                    return this.resumeDate;
                }
            }
        }
        public bool IsPaused {
            get {
                lock (this) {
                    // Compared with the current UTC time on every read, so a pause ends by itself
                    // once the resume date passes, and no listener is notified at that moment.
                    return this.resumeDate > System.DateTime.UtcNow;
                }
            }
        }
        public void SetResumeDate(System.DateTime theDateTime) {
            lock (this) {
                this.resumeDate = theDateTime;
                foreach (PauseConfigChangeListener l in this.changeListeners) {
                    l.PauseConfigDidChange(this);
                }
                bool paused = this.IsPaused;
            }
        }
        public void AddChangeListener(PauseConfigChangeListener l) {
            lock (this) {
                this.changeListeners.Add(l);
            }
        }
    }
}
