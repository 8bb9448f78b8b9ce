/*
 * Enums that classify telemetry events by category, by hardware report kind and by software event
 * kind.
 */
namespace Torritix.Pla.P1.MessageClient
{
    internal enum EventTelementryType
    {
        SW, HW, SWC
    }
    internal enum HardwareEventType
    {
        DdvSummaryDaily, DdvAlert
    }

    internal enum SoftwareEventType
    {
        HB,     // HeartBeat
        OTP,    // One Time event - Registration
        EventCounter,
        MetricBased
    }
}
