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

    /// <summary>
    /// A model that validates itself and keeps the failures of its last validation, plus the errors others add
    /// to it under a key (e.g. a step's validator marking a duplicate in one of its parts).
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ModelBase : BindableBase, INotifyDataErrorInfo
    {
        private List<ValidationFailure> errors;
        private Dictionary<string, List<ValidationFailure>> externalDisplayErrors;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public List<ValidationFailure> Errors => this.errors ?? (this.errors = new List<ValidationFailure>());

        public virtual bool HasErrors => this.Errors.Count > 0;

        private Dictionary<string, List<ValidationFailure>> ExternalDisplayErrors => this.externalDisplayErrors ?? (this.externalDisplayErrors = new Dictionary<string, List<ValidationFailure>>());

        public virtual void ValidateModel()
        {
            this.errors = this.Validate()?.Errors.ToList() ?? new List<ValidationFailure>();
            this.errors.AddRange(this.ExternalDisplayErrors.Values.SelectMany(e => e));
            this.RaiseErrorsChanged(null);
        }

        /// <summary>The model's errors and those of the models inside it.</summary>
        public virtual IEnumerable<ValidationFailure> GetAllErrors() => this.Errors.ToList();

        public IEnumerable GetErrors(string propertyName) => this.Errors.Where(e => string.IsNullOrEmpty(propertyName) || e.PropertyName == propertyName).ToList();

        /// <summary>Shows an error on a property until the errors under the same key are cleared.</summary>
        public void AddExternalDisplayError(string key, string propertyName, string errorMessage)
        {
            var error = new ValidationFailure(propertyName, errorMessage);
            if (!this.ExternalDisplayErrors.TryGetValue(key, out var keyErrors))
            {
                this.ExternalDisplayErrors[key] = keyErrors = new List<ValidationFailure>();
            }

            keyErrors.Add(error);
            this.Errors.Add(error);
            this.RaiseErrorsChanged(propertyName);
        }

        public void ClearExternalDisplayErrors(string key)
        {
            if (this.ExternalDisplayErrors.TryGetValue(key, out var keyErrors))
            {
                this.ExternalDisplayErrors.Remove(key);
                this.Errors.RemoveAll(keyErrors.Contains);
                this.RaiseErrorsChanged(null);
            }
        }

        protected abstract ValidationResult Validate();

        private void RaiseErrorsChanged(string propertyName)
        {
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.Errors));
            this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
