// Stand-in for the .NET Framework's System.Management (WMI), which Mono does not implement.
// It keeps only the members that TELLEVAN.DataBase.Tools calls and answers them from this
// machine: Win32_NetworkAdapterConfiguration from its network interfaces, and
// win32_logicaldisk.deviceid="c:" from the file system mounted at /.
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.Management
{
    /// <summary>
    /// Raised when a WMI object or class is not known here.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One WMI object: a set of named property values.
    /// </summary>
    public class ManagementObject
    {
        private string path;

        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An object named by its WMI path, such as win32_logicaldisk.deviceid="c:"; Get() reads it.
        /// </summary>
        public ManagementObject(string path)
        {
            this.path = path;
        }

        public object this[string propertyName]
        {
            get { return this.GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!this.properties.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found: " + propertyName);
            }
            return value;
        }

        /// <summary>
        /// Reads the object's properties; drive c: is the file system mounted at /.
        /// </summary>
        public void Get()
        {
            string normalized = this.path.Replace(" ", "").Replace("'", "\"").ToLowerInvariant();
            if (normalized != "win32_logicaldisk.deviceid=\"c:\"")
            {
                throw new ManagementException("Not found: " + this.path);
            }
            this.properties["VolumeSerialNumber"] = VolumeSerialNumber("/");
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int statvfs(string path, byte[] buf);

        /// <summary>
        /// The low 32 bits of statvfs's f_fsid, as the eight hex digits that WMI gives.
        /// </summary>
        private static string VolumeSerialNumber(string mountPoint)
        {
            // struct statvfs on 64-bit Linux: eight 8-byte fields come before f_fsid.
            byte[] buf = new byte[256];
            if (statvfs(mountPoint, buf) != 0)
            {
                throw new ManagementException("statvfs failed for " + mountPoint + ": errno " + Marshal.GetLastWin32Error());
            }
            return BitConverter.ToUInt32(buf, 64).ToString("X8");
        }
    }

    /// <summary>
    /// The instances of one WMI class.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }
    }

    /// <summary>
    /// A WMI class; only Win32_NetworkAdapterConfiguration has instances here.
    /// </summary>
    public class ManagementClass
    {
        private string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        /// <summary>
        /// One object per network adapter of this machine, loopback left out as WMI does:
        /// IPEnabled when it holds an IP address, MacAddress as six upper-case hex bytes joined by ':'.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            if (!string.Equals(this.className, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found: " + this.className);
            }
            List<ManagementObject> objects = new List<ManagementObject>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                properties["IPEnabled"] = nic.GetIPProperties().UnicastAddresses.Count > 0;
                properties["MacAddress"] = mac.Length == 6 ? BitConverter.ToString(mac).Replace('-', ':') : null;
                objects.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(objects);
        }
    }
}
