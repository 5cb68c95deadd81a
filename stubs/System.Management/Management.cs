// Plain stand-in for WMI (System.Management works on Windows only): the objects plugged in now,
// by WMI class. Nothing is plugged until a device stand-in (stubs/Dongle) plugs its entity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly string path;
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(string className, string path, Dictionary<string, object> properties)
        {
            ClassName = className;
            this.path = path;
            this.properties = properties;
        }

        internal string ClassName { get; }

        public object GetPropertyValue(string propertyName) => properties[propertyName];

        public override string ToString() => path;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        internal static readonly List<ManagementBaseObject> Plugged = new List<ManagementBaseObject>();

        private readonly string className;

        /// <summary>
        /// Only "SELECT * FROM class" is read: the class is the query's last word.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Split(' ').Last();
        }

        public List<ManagementBaseObject> Get()
        {
            lock (Plugged)
                return Plugged.Where(o => o.ClassName == className).ToList();
        }

        public void Dispose()
        {
        }
    }
}
