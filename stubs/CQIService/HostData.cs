// Part of the CQI service stand-in: the run's host data, a JSON file that describes the VDA
// (registry values, session protocol, session metrics, WMI instances; see README).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Obrotro.CQIService
{
    internal class HostData
    {
        private readonly JObject mData;

        private HostData(JObject data)
        {
            mData = data;
        }

        public static HostData Load(string path)
        {
            return new HostData(JObject.Parse(File.ReadAllText(path)));
        }

        /// <summary>
        /// Each session's metrics (SessionID, StationName, InstanceName, rtt, Latency, IsUDP,
        /// OutputLineSpeed: the samples taken in turn, one a cycle)
        /// </summary>
        public IEnumerable<JObject> Sessions
        {
            get { return mData["Sessions"] == null ? Enumerable.Empty<JObject>() : mData["Sessions"].Children<JObject>(); }
        }

        /// <summary>
        /// Writes the registry values: a number as a DWORD, a list as a multi-string, else a string.
        /// </summary>
        public void SeedRegistry()
        {
            // A VDA removes an ICA session's keys when the session ends, so those of earlier runs go.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\Ica\Session", false);
            // The policies in force are the host data's alone; the user's own choices stay.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Obrotro", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Policies\Obrotro", false);
            foreach (JProperty key in ((JObject)mData["Registry"]).Properties())
            {
                string[] path = key.Name.Split(new[] { '\\' }, 2);
                RegistryKey root = path[0] == "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine;
                using (RegistryKey subKey = root.CreateSubKey(path[1]))
                {
                    foreach (JProperty value in ((JObject)key.Value).Properties())
                    {
                        switch (value.Value.Type)
                        {
                            case JTokenType.Integer:
                                subKey.SetValue(value.Name, (int)value.Value, RegistryValueKind.DWord);
                                break;
                            case JTokenType.Array:
                                subKey.SetValue(value.Name, value.Value.ToObject<string[]>(), RegistryValueKind.MultiString);
                                break;
                            default:
                                subKey.SetValue(value.Name, (string)value.Value, RegistryValueKind.String);
                                break;
                        }
                    }
                }
            }
        }
    }
}
