// Stand-in for the host's validator base (PrisaDex.MLInfrastructure).
namespace PrisaDex.MLInfrastructure
{
    using FluentValidation;

    /// <summary>The base of the host's FluentValidation validators.</summary>
    public abstract class FluentValidator<T> : AbstractValidator<T>
    {
    }
}
