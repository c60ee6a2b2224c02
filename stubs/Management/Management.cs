// Stand-in for System.Management (WMI), which works only on Windows: the members that
// ComputerUtils calls. No WMI, no network: InvokeMethod prints the call it was asked for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        public override string ToString() { return Path; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options ?? new ConnectionOptions();
        }
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementBaseObject : IDisposable
    {
        public void Dispose() { }

        internal readonly OrderedDictionary<string, object> Properties = new OrderedDictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out var value) ? value : null; }
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementScope Scope { get; set; }
        public ManagementPath Path { get; set; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var args = new List<string>();
            if (inParameters != null)
                foreach (var p in inParameters.Properties)
                    args.Add(p.Key + "=" + p.Value);
            // Only prints the call and answers ReturnValue 0, whereas WMI runs the method on the
            // target machine and returns its real out-parameters.
            Console.WriteLine($"WMI {Scope.Path} {Path}.{methodName}({string.Join(", ", args)}) as {Scope.Options.Username}");
            var result = new ManagementBaseObject();
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            Scope = scope;
            Path = path;
        }

        /// <summary>
        /// Does nothing here; WMI binds to the class and throws when it is missing.
        /// </summary>
        public void Get() { }

        public ManagementBaseObject GetMethodParameters(string methodName) { return new ManagementBaseObject(); }

        public ManagementObjectCollection GetInstances()
        {
            // Always one instance here, unlike WMI, which returns every instance of the class.
            return new ManagementObjectCollection(new ManagementObject { Scope = Scope, Path = Path });
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] items;
        internal ManagementObjectCollection(params ManagementObject[] items) { this.items = items; }
        public int Count { get { return items.Length; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }
}
