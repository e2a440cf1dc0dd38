// Stand-in for the host window manager's form base and view model base.
using System;
using System.ComponentModel;
using System.Windows;

namespace Lornevia.ScreenManagement.WindowManager.FormBase
{
    /// <summary>
    /// A window that carries its view model; the view model is also its DataContext.
    /// </summary>
    public class FormBase2 : Window
    {
        private FormBaseViewModel viewModel;

        public FormBaseViewModel ViewModel
        {
            get { return viewModel; }
            set
            {
                viewModel = value;
                DataContext = value;
            }
        }

        /// <summary>
        /// False shows the form modally and returns when it is closed.
        /// </summary>
        public void Show(bool modeless)
        {
            if (modeless)
                Show();
            else
                ShowDialog();
        }
    }

    /// <summary>
    /// The window manager hands services to the view model, and calls AcceptChanges when the
    /// form's changes are applied.
    /// </summary>
    public class FormBaseViewModel : INotifyPropertyChanged
    {
        private bool applyIsEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public string HelpId { get; set; }

        public bool ApplyIsEnabled
        {
            get { return applyIsEnabled; }
            set
            {
                applyIsEnabled = value;
                Notify("ApplyIsEnabled");
            }
        }

        protected void Notify(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        protected virtual void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
        }

        protected virtual void ReleaseServices()
        {
        }

        protected virtual bool AcceptChanges()
        {
            return true;
        }
    }
}
