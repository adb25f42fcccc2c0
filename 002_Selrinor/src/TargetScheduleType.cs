/*
 * Scheduling modes for a target: hourly, daily, or manual.
 */
namespace Selrinor {
    public enum TargetScheduleType {
        Hourly,
        Daily,
        Manual
    }
}
