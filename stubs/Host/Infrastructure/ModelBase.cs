// Stand-in for the host's validated model base (PrisaDex.MLInfrastructure.Models).
namespace PrisaDex.MLInfrastructure.Models
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation.Results;
    using Prism.Mvvm;

    /// <summary>A model that validates itself and keeps the failures of its last validation (also as WPF's error info).</summary>
    [DataContract(Namespace = "")]
    public abstract class ModelBase : BindableBase, INotifyDataErrorInfo
    {
        private List<ValidationFailure> errors;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IReadOnlyList<ValidationFailure> Errors => this.errors ?? (this.errors = new List<ValidationFailure>());

        public virtual bool HasErrors => this.Errors.Count > 0;

        public virtual void ValidateModel()
        {
            this.errors = this.Validate()?.Errors.ToList() ?? new List<ValidationFailure>();
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.Errors));
            this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(null));
        }

        /// <summary>The failure messages of a property; all of them for a null or empty name.</summary>
        public IEnumerable GetErrors(string propertyName)
            => this.Errors.Where(e => string.IsNullOrEmpty(propertyName) || e.PropertyName == propertyName).Select(e => e.ErrorMessage).ToList();

        protected abstract ValidationResult Validate();
    }
}
