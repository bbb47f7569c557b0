/*
 * Code-behind for the go-to-source-value node editor: builds the XAML and binds the injected view
 * model.
 */
using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class GoToElectricalSourceValueNodeView : UserControl
    {
        public GoToElectricalSourceValueNodeView(GoToElectricalSourceValueNodeViewModel vm)
        {
            this.InitializeComponent();
            DataContext = vm;
        }
    }
}
