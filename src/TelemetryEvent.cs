/*
 * Adds the telemetry category (SW, HW or SWC) to the inherited event profile.
 */
using Torritix.Pla.P1.Common;

namespace Torritix.Pla.P1.MessageClient
{
    class TelemetryEvent : EventProfile
    {
        internal EventTelementryType EventTelementryType
        {
            get;
            set;
        }
     }
}
