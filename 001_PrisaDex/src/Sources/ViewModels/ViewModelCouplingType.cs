/*
 * View-model coupling choice that puts Auto (0) ahead of DC and AC.
 */
using System.ComponentModel;

namespace PrisaDex.Sources.ViewModels
{
    public enum ViewModelCouplingType
    {
        Auto, [Description("DC")]Dc, [Description("AC")]Ac
    }
}
