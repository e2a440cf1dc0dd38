// Stand-in for the host's interop interfaces (storage, installation, system info, parameters,
// objects): the members that the licence manager calls.
using System.Collections;

namespace Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage
{
    /// <summary>
    /// Values of the current node of a storage.
    /// </summary>
    public interface IHierarchicalParameterStg
    {
        /// <summary>
        /// The value converted to the default's type, or the default when the value is absent.
        /// </summary>
        T GetValue<T>(string name, T defaultValue);
    }

    /// <summary>
    /// A storage with a cursor that moves through its nodes.
    /// </summary>
    public interface IHierarchicalParameterStg2 : IHierarchicalParameterStg
    {
        bool NavigateDown(string name);
        bool NavigateUp();
        bool AppendStorage(string name);
        void SetValue(string name, string value);
        IEnumerable GetSubStoragesByName(string name);
    }

    public interface IXmlStructuredStorage
    {
        void InitializeEmpty(string rootName, ref string name, ref int handle);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Support
{
    public interface IInstallationInfo2
    {
        string ApplicationDataRootCatalog { get; }
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Parameter
{
    public interface IParameterProvider
    {
        object GetParameter(string name);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Object
{
    public interface IObjectInfo
    {
        string Name { get; }
    }
}
