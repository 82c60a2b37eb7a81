namespace Torritix.Obviria.ServiceShell.Core
{
    using System;
    using System.Linq;

    /// <summary>
    /// Calls a module's implementation of T. The instance is the class of the module's namespace
    /// (Torritix.Obviria.{moduleName}) that implements T; it is made at the first call, and made
    /// anew after a call has failed. Calls run one at a time under the shared lock.
    /// </summary>
    public class ResilientServiceInvoker<T> where T : class
    {
        private readonly string _moduleName;
        private readonly object _sync;
        private T _instance;

        public ResilientServiceInvoker(string moduleName, object sync)
        {
            _moduleName = moduleName;
            _sync = sync;
        }

        public TResult Invoke<TResult>(Func<T, TResult> func)
        {
            return Invoke(func, false);
        }

        /// <param name="retry">Whether a failed call is tried once more at once, on a new instance.</param>
        public TResult Invoke<TResult>(Func<T, TResult> func, bool retry)
        {
            lock (_sync)
            {
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        if (_instance == null)
                        {
                            _instance = Create();
                        }
                        return func(_instance);
                    }
                    catch
                    {
                        _instance = null;
                        if (!retry || attempt == 2)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        private T Create()
        {
            string moduleNamespace = "Torritix.Obviria." + _moduleName;
            Type type = typeof(T).Assembly.GetTypes().First(candidate =>
                candidate.Namespace == moduleNamespace && !candidate.IsAbstract && typeof(T).IsAssignableFrom(candidate));
            return (T)Activator.CreateInstance(type);
        }
    }
}
