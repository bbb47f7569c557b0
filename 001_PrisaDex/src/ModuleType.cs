/*
 * Separates source modules from measure modules; Source is 0.
 */
namespace PrisaDex
{
    public enum ModuleType
    {
        Source,
        Measure
    }
}
