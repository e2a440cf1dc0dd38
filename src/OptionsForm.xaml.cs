/*
 * Lets the user type a license string into an input form and checks it before handing it to the
 * options view model. A 16-character hexadecimal string is stored in the view model's
 * LicenseString and enables Apply. Any other non-empty input shows an error message box. The
 * license is only passed to the options manager later, when the view model's AcceptChanges runs.
 */
using System;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using System.Windows;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.FormsAndControls;

namespace Lornevia.Security
{
    /// <summary>
    /// Interaction logic for OptionsForm.xaml
    /// </summary>
    public partial class OptionsForm : FormBase2
    {
        /// <summary>
        /// Forwards to the view model, which keeps the value Visible until its services are
        /// acquired.
        /// </summary>
        public Visibility DemoInstallationVisibility
        {
            get { return (this.ViewModel as OptionsFormViewModel).DemoInstallationVisibility; }
        }
        /// <summary>
        /// Constructor. Set up ViewModel, binding etc
        /// </summary>
        public OptionsForm()
        {
            InitializeComponent();
            this.ViewModel = new OptionsFormViewModel();
            this.formBottomLine.Content = this.ViewModel;


        }

        private void LicenseInputButton_Click(object sender, RoutedEventArgs e)
        {
            // Create new instance of InputMessageBox
            InputForm inputForm = new InputForm();
            inputForm.InputCaption = Properties.Resources.InputLicenseCaption;
            inputForm.InputLabel = Properties.Resources.InputLicenseLabel;
            // Input starts empty, so an unchanged result has length 0 and takes neither the accept
            // path nor the error path.
            inputForm.InputString = "";
            ((FormBase2)inputForm).Show(false);
            // The entered text is read only after Show returns.
            string result = inputForm.InputString;
            bool verifiedLicenseString = false;
            if (result != null && result.Length == 16)
            {
                verifiedLicenseString = true;
                try
                {
                    // The parsed value is discarded; the parse serves only as a hexadecimal check,
                    // and any exception clears the flag. For example, "0123456789ABCDEF" passes,
                    // while "0123456789ABCDEG" throws and fails.
                    System.Convert.ToInt64(result, 16);
                }
                catch
                {
                    verifiedLicenseString = false;
                }
                // A valid string is only staged here; OptionsFormViewModel.AcceptChanges adds it
                // to the options manager when the changes are applied.
                if (verifiedLicenseString == true)
                {
                    (this.ViewModel as OptionsFormViewModel).LicenseString = inputForm.InputString;

                    (this.ViewModel as FormBaseViewModel).ApplyIsEnabled = true;
                }
            }
            // Non-empty input that failed either the length test (such as "12345") or the
            // hexadecimal parse brings up the error box.
            if ((!verifiedLicenseString)&&(result.Length>0))
            {
                IMessageBoxForm msgForm = Instantiator.CreateMessageBox();
                msgForm.Show(this, Properties.Resources.InvalidLicenseTextLine1 + "\n" + Properties.Resources.InvalidLicenseTextLine2,
                    Properties.Resources.InvalidLicenseCaption, MessageBoxButton.OK);
            }
        }

    }
}
