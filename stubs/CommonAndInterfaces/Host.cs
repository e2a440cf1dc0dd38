// Stand-in for the host's integrator and its system-info service: serves the services it is
// given, over one data folder.
using System;
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Support;

namespace Lornevia.CommonAndInterfaces.Interop.SystemInfo
{
    public interface ISystemInfo
    {
    }

    /// <summary>
    /// Answers InstallationVolumeSerialNo with the number it was given.
    /// </summary>
    public class SystemInfoService : ISystemInfo, IParameterProvider
    {
        private long volumeSerialNo;

        public SystemInfoService(long volumeSerialNo)
        {
            this.volumeSerialNo = volumeSerialNo;
        }

        public object GetParameter(string name)
        {
            if (name == "InstallationVolumeSerialNo")
                return volumeSerialNo;

            return null;
        }
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.ComponentManagement
{
    public class ServiceIntegrator : IServiceProvider, IInstallationInfo2
    {
        private Dictionary<Type, object> services = new Dictionary<Type, object>();
        private string dataFolder;

        public ServiceIntegrator(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public string ApplicationDataRootCatalog
        {
            get { return dataFolder; }
        }

        public void AddService(Type serviceType, object service)
        {
            services[serviceType] = service;
        }

        public object GetService(Type serviceType)
        {
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }
    }
}
