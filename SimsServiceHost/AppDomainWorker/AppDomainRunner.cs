namespace SimsServiceHost.AppDomainWorker
{
    using System;

    /// <summary>
    /// T must derive from MarshalByRefObject so that Value is a proxy into the child domain rather
    /// than a copy. Every call on Value therefore runs inside that domain.
    /// </summary>
    internal sealed class AppDomainRunner<T> : IDisposable where T : MarshalByRefObject
    {
        private AppDomain _domain;

        private readonly T _value;

        public AppDomainRunner(string applicationBase = null, string privateBinPath = null)
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;

            // if a value is given set it, else use the current AppDomain value
            if (applicationBase != null)
            {
                setup.ApplicationBase = applicationBase;
            }

            if (privateBinPath != null)
            {
                setup.PrivateBinPath = privateBinPath;
            }

            // create the app domain
            this._domain = AppDomain.CreateDomain("IAppDomainRunner:" + Guid.NewGuid(), AppDomain.CurrentDomain.Evidence, setup);

            // create an instance of type T inside the new AppDomain
            var type = typeof(T);
            // T is loaded from its assembly's file path, so that assembly must have a disk
            // location the new domain can resolve.
            this._value = (T)this._domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
        }

        public T Value
        {
            get { return this._value; }
        }

        public void Dispose()
        {
            if (this._domain != null)
            {
                // Unloading ends the child domain. Any later call on Value then fails.
                AppDomain.Unload(this._domain);
                // Clearing the field makes a second Dispose do nothing.
                this._domain = null;
            }
        }
    }
}
