// Stand-in for the host's serialization attribute (PrisaDex.MLInfrastructure): marks a settings member kept only to
// read older saved files; the host's JSON writer leaves it out.
namespace PrisaDex.MLInfrastructure
{
    using System;

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class JsonDeserializeOnlyAttribute : Attribute
    {
    }
}
