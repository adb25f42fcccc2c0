/*
 * Turns a remaining-time estimate in seconds into a rough English phrase.
 */
namespace Selrinor {
    public class Time {
        public static string GetDescriptionForTimeRemaining(double seconds) {
            // Truncates and adds one, so 0.2 seconds reads "About 1 second" and 29.9 becomes 30,
            // giving "Less than a minute".
            int secs = (int)seconds + 1;
            if (secs < 30) {
                return "About " + secs + " second" + (secs == 1 ? "" : "s");
            } else if (secs < 60) {
                return "Less than a minute";
            }
            int mins = secs / 60;
            if (mins < 60) {
                return "About " + mins + " minute" + (mins == 1 ? "" : "s");
            }
            int hours = mins / 60;
            // Up to 24 hours stays in hours. From 25 hours on, days is fractional: 36 hours gives
            // "About 1.5 days", formatted with the current culture.
            if (hours < 25) {
                return "About " + hours + " hour" + (hours == 1 ? "" : "s");
            }
            double days = hours / 24.0;
            if (days == 1.0) {
                return "About 1 day";
            }
            return "About " + days.ToString("F1") + " days";
        }
    }
}
