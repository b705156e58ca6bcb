/*
 * Keeps one static map from namespace string to environment, so every InstanceManager instance
 * sees the same registrations. RegisterNameSpace stores an environment and sets its NameSpace.
 * GetValue falls back to the "default" entry. shutdownNameSpace takes the entry out of the map
 * before disposing it.
 */
using System;
using System.Collections.Generic;

namespace DraleRel
{
    class InstanceManager
    {
        static public Dictionary<string, IEnvironment> Environment = new Dictionary<string, IEnvironment>();

        public IEnvironment GetValue(string ns)
        {
            if (Environment.ContainsKey(ns))
                return Environment[ns];

            if (Environment.ContainsKey("default"))
                return Environment["default"];

            // Reached only when neither ns nor a "default" entry is registered.
            throw new ArgumentOutOfRangeException();
        }

        public static void RegisterNameSpace(string ns, IEnvironment factory)
        {
            // re-register isn't allowed
            if (Environment.ContainsKey(ns))
                throw new InvalidOperationException("Cann't register same namespace twice");

            factory.NameSpace = ns;
            
            Environment[ns] = factory;
        }

        public static void shutdownNameSpace(string ns)
        {
            if (!Environment.ContainsKey(ns))
                throw new InvalidOperationException("Namespace is not registered");

            var e = Environment[ns];

            Environment.Remove(ns);
            e.Dispose();
        }
    }
}
