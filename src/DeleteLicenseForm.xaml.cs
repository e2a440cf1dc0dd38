using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace Lornevia.Security
{
    /// <summary>
    /// Interaction logic for DeleteLicenseForm.xaml
    /// </summary>
    public partial class DeleteLicenseForm : FormBase2
    {
        /// <summary>
        /// Constructor. Set up ViewModel, binding etc
        /// </summary>
        public DeleteLicenseForm()
        {
            InitializeComponent();
            // The view model must exist before it is handed to the bottom line, which displays it
            // as content.
            this.ViewModel = new DeleteLicenseFormViewModel();
            this.formBottomLine.Content = this.ViewModel;


        }
    }
}
