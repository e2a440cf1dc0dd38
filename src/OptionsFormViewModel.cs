/*
 * Presents the software and frontend options of the options manager service as one bindable list,
 * and carries a staged license string to that manager. AcquireServices stores the service
 * provider, resolves the language and options managers, registers the view model as an option
 * provider and hides the demo indicator for non-demo installations. ReleaseServices unregisters it
 * again. VerifyOptionState rebuilds OptionsList from both option dictionaries, localizing names
 * when a language manager is available. OsPcHwid and VerifyOptionState cast the manager to the
 * concrete OptionsManager type to reach its hardware ID and option dictionaries.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;

namespace Lornevia.Security
{
    /// <summary>
    /// View model of the form listing the software and frontend options.
    /// </summary>
    public class OptionsFormViewModel: FormBaseViewModel, IOptionProvider
    {
        private IServiceProvider Integrator = null;


        private ILanguageManager languageManager;
        
        /// <summary>
        /// Resolved in AcquireServices with an "as" cast, so it is null if the provider returns no
        /// IOptionsManager.
        /// </summary>
        IOptionsManager optionManager;
        /// <summary>
        /// Starts Visible and is only ever switched to Hidden, in AcquireServices.
        /// </summary>
        private Visibility demoInstallationVisibility = Visibility.Visible;
        private ObservableCollection<Option> optionsList = new
                         ObservableCollection<Option>();

        public OptionsFormViewModel() : base()
        {
            this.HelpId = "pi5_software_license.html";
        }

        #region services
        /// <summary>
        /// Returns default(T), which is null for interfaces, until AcquireServices has stored a
        /// provider.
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
        public ObservableCollection<Option> OptionsList
        {
            get { return optionsList; }
            set
            {                
                optionsList = value;
                base.Notify("OptionsList");
            }
        }

        public string OsPcHwid
        {
            get
            {
                OptionsManager optionsManager = this.optionManager as OptionsManager;
                // The hardware ID is shown in upper case regardless of how the manager stores it.
                return optionsManager.OsHwid.ToUpper();
            }
            set
            {

            }
        }
        /// <summary>
        /// Set by OptionsForm only after its 16-character hexadecimal check passes.
        /// </summary>
        public string LicenseString
        { get; set; }

        #endregion
        protected override void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
            //Save service provider
            this.Integrator = serviceProvider;
            // This works only because Integrator was assigned on the line above; otherwise
            // LocateService would return null.
            this.languageManager = this.LocateService<ILanguageManager>();

            base.AcquireServices(serviceProvider, parameters);

            //Get Options Manager service
            this.optionManager = serviceProvider.GetService(typeof(IOptionsManager)) as IOptionsManager;

            //Register as option provider at option manager
            this.optionManager.RegisterOptionProvider(this);
            if (optionManager.DemoInstallation == false)
            {
                demoInstallationVisibility = System.Windows.Visibility.Hidden;
            }
            // The form's bindings read these before the services were acquired.
            base.Notify("DemoInstallationVisibility");
            base.Notify("OsPcHwid");
        }

        /// <summary>
        /// optionManager stays assigned here, so the unregister call after the base release still
        /// reaches the manager.
        /// </summary>
        protected override void ReleaseServices()
        {
            this.languageManager = null;
            base.ReleaseServices();
            //Unregister as option provider at option manager
            this.optionManager.UnRegisterOptionProvider(this);

        }
        /// <summary>
        /// Override FormBaseViewModel method
        /// </summary>
        protected override bool AcceptChanges()
        {
            // Only the length is checked here, because OptionsForm has already checked that the
            // string is hexadecimal.
            if (LicenseString != null && LicenseString.Length == 16)
            {
                optionManager.AddLicenseString(LicenseString);
                // Clearing means a later AcceptChanges without new input fails the length test and
                // adds nothing again.
                LicenseString = "";
                
            }            
            return base.AcceptChanges();
        }
        /// <summary>
        /// method called from integrator to verify correctness of form contents
        /// </summary>
        public void VerifyOptionState()
        {
            // Clearing first keeps repeated verifications from duplicating entries.
            this.optionsList.Clear();
            OptionsManager optionsManager = this.optionManager as OptionsManager;
            Dictionary<string, OptionState> softwareOptions = optionsManager.SoftwareOptions;
            foreach (KeyValuePair<string, OptionState> kvp in softwareOptions)
            {
                 Option option = new Option();
                 option.Name = kvp.Key;
                 // DisplayName stays null when no language manager was found or the key is empty.
                 if (this.languageManager != null && option.Name.Length > 0)
                 {
                    option.DisplayName = this.languageManager.GetString("Option", option.Name);
                 }                 
                 option.OptionEnabled = kvp.Value.OptionEnabled;
                 option.ExpireDate = kvp.Value.ExpirationDate;
                 this.optionsList.Add(option); 
            } 
            // Frontend options are appended after all software options, so the list shows software
            // options first, then frontend options, each in dictionary enumeration order.
            Dictionary<string, OptionState> frontendOptions = optionsManager.FrontendOptions;
            foreach (KeyValuePair<string, OptionState> kvp in frontendOptions)
            {
                Option optionFrontend = new Option();
                optionFrontend.Name = kvp.Key;
                if (this.languageManager != null && optionFrontend.Name.Length > 0)
                {
                    optionFrontend.DisplayName = this.languageManager.GetString("Option", optionFrontend.Name);
                }
                optionFrontend.OptionEnabled = kvp.Value.OptionEnabled;
                optionFrontend.ExpireDate = kvp.Value.ExpirationDate;
                this.optionsList.Add(optionFrontend);
            } 
            
            // Raised once after both loops, so bindings re-read the whole rebuilt list.
            base.Notify("OptionsList");
        }


    }
    /// <summary>
    /// One row of OptionsList, copied from an OptionState entry plus its localized display name.
    /// </summary>
    public class Option
    { 
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string LicenseStringSource { get; set; }
        public bool OptionEnabled { get; set; }
        public DateTime ExpireDate { get; set; }
        public string ExpireDateText
        {
            get
            {
                string result = this.ExpireDate.ToLongDateString();
                // Any ExpireDate whose year is 2050, whatever the month and day, is shown as
                // "Permanent". Every other date is shown as the current culture's long date
                // string.
                if (this.ExpireDate.Year == 2050)
                {
                    result = "Permanent";
                }
                return result;
            }
        }



    }
}
