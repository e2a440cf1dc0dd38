// Stand-in for the host's managed interfaces: the members that the licence manager and its
// forms call.
namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>
    /// The licence manager as other components ask it.
    /// </summary>
    public interface IOptionsManager
    {
        bool DemoInstallation { get; }
        void RegisterOptionProvider(IOptionProvider providerID);
        void UnRegisterOptionProvider(IOptionProvider providerID);
        void AddLicenseString(string LicenseString);
        bool RequestOptionState(string optionID);
    }

    /// <summary>
    /// A component told to ask for its options again when the licence state changes.
    /// </summary>
    public interface IOptionProvider
    {
        void VerifyOptionState();
    }

    /// <summary>
    /// The host's translated texts.
    /// </summary>
    public interface ILanguageManager
    {
        string GetString(string section, string name);
    }
}
