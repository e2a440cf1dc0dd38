using System;
using System.Windows;
using System.Collections.ObjectModel;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using System.Windows.Media.Animation;

namespace Lornevia.Security
{
    /// <summary>
    /// View model of the form for deleting installed licenses.
    /// </summary>
    public class DeleteLicenseFormViewModel: FormBaseViewModel, IOptionProvider
    {
        private IServiceProvider Integrator = null;

        private ILanguageManager languageManager;
        /// <summary>
        /// Never assigned here; only the private list of the same name below is ever cleared.
        /// </summary>
        public ObservableCollection<LicenseInfo> OptionStringsInstalled;
        private ObservableCollection<LicenseInfo> optionStringsInstalled = new
                         ObservableCollection<LicenseInfo>();
        IOptionsManager optionManager;
        private Visibility demoInstallationVisibility = Visibility.Visible;

public DeleteLicenseFormViewModel() : base()
        {
        }

#region services
        /// <summary>
        /// Returns default(T) until AcquireServices has stored the provider.
        /// </summary>
        public T LocateService<T>()
        {
            if (Integrator != null)
                return (T)this.Integrator.GetService(typeof(T));

            return default(T);
        }
        public Visibility DemoInstallationVisibility
        {
            get { return demoInstallationVisibility; }
        }
        

        #endregion
        protected override void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
            //Save service provider
            this.Integrator = serviceProvider;
            // Language manager is located before the base class acquires its own services.
            this.languageManager = this.LocateService<ILanguageManager>();

            base.AcquireServices(serviceProvider, parameters);
           
            //Get Options Manager service
            this.optionManager = serviceProvider.GetService(typeof(IOptionsManager)) as IOptionsManager;
            // Throws if the provider has no IOptionsManager, since the cast result is used
            // unchecked.
            if (optionManager.DemoInstallation == false)
            {
                // Hidden rather than Collapsed, so the demo notice keeps its layout space.
                demoInstallationVisibility = System.Windows.Visibility.Hidden;
            }
        }

        protected override void ReleaseServices()
        {
            this.languageManager = null;
            base.ReleaseServices();
        }

        /// <summary>
        /// method called from integrator to verify correctness of form contents
        /// </summary>
        public void VerifyOptionState()
        {
             // This form only empties its list and tells the view to refresh; nothing is re-read.
             optionStringsInstalled.Clear();
            base.Notify("OptionStringsInstalled");
        }

        }
        
}
