// Stand-in for the host's validated model base (PrisaDex.MLInfrastructure.Models).
namespace PrisaDex.MLInfrastructure.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation.Results;
    using Prism.Mvvm;

    /// <summary>A model that validates itself and keeps the failures of its last validation.</summary>
    [DataContract(Namespace = "")]
    public abstract class ModelBase : BindableBase
    {
        private List<ValidationFailure> errors;

        public IReadOnlyList<ValidationFailure> Errors => this.errors ?? (this.errors = new List<ValidationFailure>());

        public virtual bool HasErrors => this.Errors.Count > 0;

        public virtual void ValidateModel()
        {
            this.errors = this.Validate()?.Errors.ToList() ?? new List<ValidationFailure>();
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.Errors));
        }

        protected abstract ValidationResult Validate();
    }
}
