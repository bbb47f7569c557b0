// Stand-in for the host's collections (PrisaDex.MLInfrastructure, PrisaDex.MLInfrastructure.Models): a step's list of
// items, and the errors an editor shows.
namespace PrisaDex.MLInfrastructure
{
    using System.Collections.ObjectModel;

    /// <summary>A list of a step's items that tells when items are added, removed or moved.</summary>
    public class ObservableCollectionWithItemChanged<T> : ObservableCollection<T>
    {
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    using System.Collections.Generic;
    using FluentValidation.Results;

    /// <summary>The errors an editor shows: a model's errors and those of the models inside it.</summary>
    public class DisplayErrorCollection : List<ValidationFailure>
    {
    }
}
