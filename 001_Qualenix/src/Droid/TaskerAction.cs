/*
 * Names the actions and the condition that a Tasker broadcast can carry. The receiver matches the
 * blurb against these member names.
 */
using System.ComponentModel;

namespace Qualenix.Droid
{
    public enum TaskerAction
    {
        [Description("START_SERVER")]
        START_QUALENIX_SERVICE,
        [Description("STOP_SERVER")]
        STOP_QUALENIX_SERVICE,
        [Description("TOGGLE_SERVER")]
        TOGGLE_QUALENIX_SERVICE
    }

    public enum TaskerCondition
    {
        [Description("IS_SERVER_RUNNING")]
        IS_SERVER_RUNNING
    }
}
