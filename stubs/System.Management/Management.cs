// Stand-in for WMI, which is not on this machine: the members that WindowWatchdog calls, answering
// "SELECT ... FROM Win32_Process WHERE Name LIKE 'prefix%'" from /proc: each process whose name
// (comm) starts with the prefix, with its ProcessId and ExecutablePath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _namePrefix;

        public ManagementObjectSearcher(string queryString)
        {
            // The LIKE literal escapes backslash and quote with a backslash.
            var like = Regex.Match(queryString, @"Name LIKE '((?:[^'\\]|\\.)*)%'").Groups[1].Value;
            _namePrefix = Regex.Replace(like, @"\\(.)", "$1");
        }

        public ManagementObjectCollection Get()
        {
            var processes = new List<ManagementObject>();
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(directory), out var processId))
                {
                    continue;
                }
                try
                {
                    var name = File.ReadAllText(Path.Combine(directory, "comm")).TrimEnd('\n');
                    if (name.StartsWith(_namePrefix))
                    {
                        processes.Add(new ManagementObject(new Dictionary<string, object>
                        {
                            ["ProcessId"] = processId,
                            ["ExecutablePath"] = ReadLink(Path.Combine(directory, "exe")),
                        }));
                    }
                }
                catch (IOException)
                {
                    // The process ended while it was read.
                }
            }
            return new ManagementObjectCollection(processes);
        }

        public void Dispose()
        {
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        /// <summary>
        /// The target of a link, or null when it can't be read (another user's process).
        /// </summary>
        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }
}
