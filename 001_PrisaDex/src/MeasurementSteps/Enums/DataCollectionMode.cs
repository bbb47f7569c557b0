/*
 * Collects DC data or one lock-in component, X or Y, with DC as the default value 0.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum DataCollectionMode
    {
        [Description("DC")]
        DC,
        [Description("Lock-in: X")]
        LockInX,
        [Description("Lock-in: Y")]
        LockInY
    }
}
