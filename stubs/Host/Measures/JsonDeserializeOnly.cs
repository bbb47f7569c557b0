// Stand-in for the host's settings attribute JsonDeserializeOnly (PrisaDex.MLInfrastructure): marks a member that is
// read from files saved by older versions and never written.
namespace PrisaDex.MLInfrastructure
{
    using System;

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class JsonDeserializeOnlyAttribute : Attribute
    {
    }
}
