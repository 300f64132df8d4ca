/*
 * Static helpers that read broker agent settings from the local machine registry, tidy session
 * names, parse version strings and trim this process's memory. The methods share no state.
 * IsVDAInstalled builds on GetBrokerAgentServicePath, and ConvertVersionString reports parse
 * failures through Logger rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Obrotro.Health.api.Win32API;
using Microsoft.Win32;

namespace Obrotro.Health.Utilities
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using Obrotro.Health.api.Win32API;

    using DataAccess;

    using Microsoft.Win32;

    public class CommonUtils
    {
        //This function transforms the session name, especially Console.
        public static string NormalizeSessionName(String sessionName)
        {   
            // A missing or empty name maps to "Console"; otherwise every '#' becomes a space, so
            // "RDP-Tcp#3" becomes "RDP-Tcp 3".
            if (sessionName == null || sessionName.Length == 0)
                return "Console";
            else
                return sessionName.Replace('#', ' ');
        }

        public static bool IsVDAInstalled() {
            return File.Exists(GetBrokerAgentServicePath());
        }

        public static string GetBrokerAgentServicePath()
        {
            string path = string.Empty;
            object regValue = RegistryAccessor.GetValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\BrokerAgent", "ImagePath");

            if (regValue != null)
            {
                path = regValue.ToString();
            }
            // Quotes around the registry path are removed so the result can be passed to
            // File.Exists. An absent value yields an empty string.
            path = Regex.Replace(path, "\"", "");
            return path;
        }
        public static string GetBrokerAgentInstallPath()
        {
            string path = string.Empty;
            object regValue = RegistryAccessor.GetValue(Registry.LocalMachine, @"Software\Obrotro\Install\BrokerAgent", "InstallLocation");

            if (regValue != null)
            {
                path = regValue.ToString();
            }
            path = Regex.Replace(path, "\"", "");
            return path;
        }

        public static Version ConvertVersionString(string versionString)
        {
            Version version = null;
            // A null or empty input returns null without logging. Unparseable text such as "abc"
            // makes the Version constructor throw; that is logged and also returns null.
            if (!string.IsNullOrEmpty(versionString))
            {
                try
                {
                    version = new Version(versionString);
                }
                catch(Exception exception)
                {
                    Logger.TraceErr(
                        MethodBase.GetCurrentMethod().Name,
                        "Can not convert input string to a Version object. Version string: {0}, Exception: {1}",
                        versionString, exception.ToString());
                }
            }
            return version;            
        }

        public static void RemoveIdleMemoryPages()
        {
            // Passing -1 for both the minimum and maximum sizes asks Windows to remove as many
            // pages as possible from the current process's working set.
            Kernel32API.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
        }
    }
}
