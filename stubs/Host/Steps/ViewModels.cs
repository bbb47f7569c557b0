// Stand-in for the host's model view-model base (PrisaDex.MLInfrastructure.ViewModels).
namespace PrisaDex.MLInfrastructure.ViewModels
{
    using PrisaDex.MLInfrastructure.Models;
    using Prism.Mvvm;

    /// <summary>A view model that edits one model.</summary>
    public abstract class ModelBaseViewModel<T> : BindableBase
        where T : ModelBase
    {
        private T model;

        public T Model
        {
            get => this.model;
            set => this.SetProperty(ref this.model, value);
        }
    }
}
