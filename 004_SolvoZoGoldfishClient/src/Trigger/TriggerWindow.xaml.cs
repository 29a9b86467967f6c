/*
 * Lists the states an audio event trigger can report, from unknown through sustain.
 */
using System.Windows.Controls;
using System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Trigger
{
    public enum AudioEventTriggerStatus
    {
        UNKOWN,
        NOT_TRIGGERED,
        MINIMUM_DURATION,
        TR1_PASSED,
        TR2_PASSED,
        SUSTAIN
    }
}
