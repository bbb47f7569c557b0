/*
 * Bit flags for measure status that combine; for example 0x5 is Overload plus Unlocked, and None
 * (0) shows as OK.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    [Flags]
    public enum M81MeasureOperationStatus
    {
        [Description("OK")]
        None = 0,
        [Description("Overload")]
        Overload = 0x1,
        [Description("Settling")]
        Settling = 0x2,
        [Description("Unlocked")]
        Unlocked = 0x4
    }
}
