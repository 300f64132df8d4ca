using System;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using Obrotro.Health.api;
using Obrotro.Health.BusinessLogic;
using Obrotro.Health.Utilities;
using Message = Obrotro.NetHealth.Messages.Message;
using System.Globalization;
using Obrotro.Health.Common;
using System.Linq;
using obrotro.cqiui;

namespace Obrotro.NetHealth
{
    internal class Program
    {
        // Referenced assemblies are embedded as resources, so they are
        // loaded by the AppDomain.AssemblyResolve handler below.
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Loads a referenced assembly from the embedded resource whose name
        /// ends with the requested DLL file name.
        /// </summary>
        /// <param name="sender">
        ///     the object that raised the event
        /// </param>
        /// <param name="args">
        ///     the event args containing the assembly name
        /// </param>
        /// <returns>
        /// The loaded assembly or null if the requested one is not one of our referenced DLLs
        /// </returns>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string dllName = new AssemblyName(args.Name).Name + ".dll";
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // The first resource whose name ends with the DLL file name is used, so two resources
            // with the same file name would resolve to whichever is listed first.
            string resourceName = executingAssembly.GetManifestResourceNames().FirstOrDefault(rn => rn.EndsWith(dllName));

            // We didn't find what we're looking for.
            // It might not be our DLL that is looking for a referenced DLL (in our executable)
            if (resourceName == null)
            {
                return null;
            }

            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                var file = new byte[stream.Length];
                // A single Read call is assumed to fill the whole buffer.
                stream.Read(file, 0, file.Length);

                return Assembly.Load(file);
            }
        }

        /// <summary>
        /// Initializes the logging-related objects
        /// </summary>
        private static void InitializeLogging()
        {
            string sessionInfo = string.Format(CultureInfo.InvariantCulture,
                                   "{0} Tool Version: {1}\r\n" +
                                   "IsAdmin User: {2}\r\n" +
                                   ".Net Runtime: {3}\r\n" +
                                   "Process Architecture: {4}",
                                   Utility.mAssemblyName, Utility.mAssemblyFileVersion,
                                   MachineUtils.IsAdministrator(),
                                   Environment.Version,
                                   Environment.Is64BitProcess ? "x64" : "x86");

            LoggingConfiguration loggingConfig = new LoggingConfiguration();


            // Without a custom log location, the log file is created in the application's temp directory.
            if (!loggingConfig.LogToFile) //not logging to custom location
            {
                loggingConfig.LogFile = StaticMethods.GetLogFilePath(StaticMethods.AppTempDirectory, Utility.assembly);
            }

            Logger.Init(loggingConfig.ModuleName);
            Logger.TraceCriticalMsg(string.Empty, sessionInfo);
        }

        /// <summary>
        /// Main entry point
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                //Check if ProcessPriority is configured and set value
                Process currProcess = Process.GetCurrentProcess();
                if (currProcess.PriorityClass != PolicyConfiguration.Instance.ProcessPriorityClass)
                {
                    currProcess.PriorityClass = PolicyConfiguration.Instance.ProcessPriorityClass;
                }

                // Local\ limits the single-instance check to the current session, so each remote
                // session can run its own copy. Disposing the mutex at the end of the using
                // releases it when the form closes.
                using (var mutex = new Mutex(false, "Local\\" + StaticMethods.AssemblyName))
                {
                    if (!mutex.WaitOne(0, false)) //we can't obtain it so another instance must be running
                    {
                        return;
                    }

                    Utility.getAssembly(MethodBase.GetCurrentMethod().DeclaringType);
                    InitializeLogging();

                    if (Utility.CheckForPrerequisites())
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        //NotifierData member data is continuously updated from the Memory section
                        CQINotifierData notifierData = CQINotifierData.Instance;
                        notifierData.ProtocolValue = "TCP"; //by default system tray shows only 'TCP' protocol value till polling data from CQI Service shows otherwise.
                        CQIForm cqiForm = new CQIForm(notifierData, Utility.IsSeamlessSession());
                        ThreadStart startWalker = delegate ()
                        {
                            MemorySectionWalker.Instance.start();
                        };
                        // The walker is started on a separate thread because its constructor can
                        // retry for minutes; Application.Run shows the form meanwhile. It is a
                        // background thread, so closing the form ends the process.
                        new Thread(startWalker) { IsBackground = true }.Start();
                        Application.Run(cqiForm);
                    }
                    else
                    {
                        Logger.TraceMsgNoSrc("Prerequisite for running the tool are not met. Exiting...");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Message.ApplicationName,
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
