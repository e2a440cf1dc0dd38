// Stand-in for the host's component framework: the entry points the host drives a component
// through, and its integer parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.Provider
{
    public delegate void ParameterChangedEventHandler(object sender, ParameterChangedEventArgs args);

    public class ParameterChangedEventArgs : EventArgs
    {
        public ParameterChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A named integer, optionally limited to a range.
    /// </summary>
    public class IntParameter
    {
        private int value;
        private int minValue = int.MinValue;
        private int maxValue = int.MaxValue;

        public string Name { get; private set; }

        public IntParameter Initialize(string name, string description, int value)
        {
            Name = name;
            this.value = value;
            return this;
        }

        public IntParameter Initialize(string name, string description, int value, int minValue, int maxValue, int defaultValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
            return Initialize(name, description, value);
        }

        /// <summary>
        /// A value outside the range is refused (false) and the old one kept.
        /// </summary>
        public bool SetValue(int newValue)
        {
            if (newValue < minValue || newValue > maxValue)
                return false;

            value = newValue;
            return true;
        }

        public static implicit operator int(IntParameter parameter)
        {
            return parameter.value;
        }
    }

    /// <summary>
    /// The host calls LoadConfiguration, AcquireServices, Start, Stop and ReleaseServices in turn;
    /// each keeps what it is handed and calls the component's On* method.
    /// </summary>
    public abstract class ParameterProviderComponent
    {
        private Dictionary<string, IntParameter> parameters = new Dictionary<string, IntParameter>();

        public event ParameterChangedEventHandler ParameterChanged;

        protected IServiceProvider Integrator { get; private set; }
        protected IHierarchicalParameterStg ConfigStg { get; private set; }

        public bool LoadConfiguration(IHierarchicalParameterStg configuration)
        {
            ConfigStg = configuration;
            return OnLoadConfiguration();
        }

        public bool AcquireServices(IServiceProvider integrator)
        {
            Integrator = integrator;
            return OnAcquireServices();
        }

        public bool Start()
        {
            return OnStart();
        }

        public bool Stop()
        {
            return OnStop();
        }

        public bool ReleaseServices()
        {
            return OnReleaseServices();
        }

        /// <summary>
        /// Sets a registered parameter, then raises ParameterChanged. False for an unknown name or
        /// a refused value.
        /// </summary>
        public bool SetParameter(string name, int value)
        {
            IntParameter parameter;
            if (!parameters.TryGetValue(name, out parameter) || !parameter.SetValue(value))
                return false;

            if (ParameterChanged != null)
                ParameterChanged(this, new ParameterChangedEventArgs(name));
            return true;
        }

        protected void Add(IntParameter parameter)
        {
            parameters.Add(parameter.Name, parameter);
        }

        protected virtual bool OnLoadConfiguration()
        {
            return true;
        }

        protected virtual bool OnAcquireServices()
        {
            return true;
        }

        protected virtual bool OnStart()
        {
            return true;
        }

        protected virtual bool OnStop()
        {
            return true;
        }

        protected virtual bool OnReleaseServices()
        {
            return true;
        }

        protected abstract IEnumerable GetChildren();
    }
}
