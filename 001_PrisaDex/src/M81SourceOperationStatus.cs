/*
 * Bit flags for source status that combine; for example 0x3 is both voltage and current limits,
 * and None (0) shows as OK.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    [Flags]
    public enum M81SourceOperationStatus
    {
        [Description("OK")]
        None = 0,
        [Description("V Limit")]
        VoltageLimit = 0x1,
        [Description("I Limit")]
        CurrentLimit = 0x2,
        [Description("Sweeping")]
        Sweeping = 0x4
    }
}
