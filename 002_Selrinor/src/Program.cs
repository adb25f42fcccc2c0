/*
 * Entry point of a Windows service process. It lowers its own priority and writes two machine-wide
 * registry settings. Then it either runs as a service under the service control manager or, given
 * one argument, installs and starts the service, stops and uninstalls it, or runs the agent
 * controller in the console. Registry failures are only logged, so startup continues without them.
 * Install, uninstall, start and stop each check IsInstalled first, and IsInstalled treats any
 * error while reading the service status as "not installed". The class also holds self-test
 * helpers for an SFTP listing and for QuickXorHash against fixed base64 pairs.
 */
using Selrinor;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Web;

namespace Selrinor {
    class Program {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Used for every ServiceController lookup, and as the subkey under services that receives
        /// the delayed-start value.
        /// </summary>
        private const string SERVICE_NAME = "ArqAgent";
        private const string FEATURE_BROWSER_EMULATION_KEY = "SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION";
        private const uint IE11_FEATURE_BROWSER_EMULATION_VALUE = 11000;

        /// <summary>
        /// Connects with fixed settings, lists the root directory and prints each item name. The
        /// using block disposes the server on the normal path and also on the early return when
        /// listing fails.
        /// </summary>
        private static void TestSFTP() {
            FError error = null;
            SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer("sftp.example", 22, "sftpuser", "<password>", null, null, ref error);
            if(sftpServer == null) {
                Console.WriteLine("failed to create SFTP server: " + error);
                return;
            }
            using(sftpServer) {
                // A null result is treated as failure, and error is printed instead of the
                // listing.
                Dictionary<string, Item> items = sftpServer.GetItemsByName(null, "/", ref error);
                if(items == null) {
                    Console.WriteLine("error getting items: " + error);
                    return;
                }
                foreach(string s in items.Keys) {
                    Console.WriteLine("item: " + s);
                }

            }
        }
        /// <summary>
        /// Hashes the whole buffer by wrapping it in a stream and passing offset 0 and the stream's
        /// full length. The digest comes back as base64 so it can be compared directly with the
        /// expected strings.
        /// </summary>
        private static string XorHash(byte[] input) {
            using(MemoryStream inStream = new MemoryStream(input)) {
                byte[] hash = QuickXorHash.ComputeHash(inStream, 0, inStream.Length);
                return Bytes.EncodeBase64(hash);
            }
        }
        /// <summary>
        /// The input is base64-decoded first so arbitrary bytes can be written as string literals.
        /// A mismatch throws with the computed hash, which ends the run at that case.
        /// </summary>
        private static void TestQuickXorHash(string input, string expectedOutput) {
            byte[] bytes = System.Convert.FromBase64String(input);
            string output = XorHash(bytes);
            if (!output.Equals(expectedOutput)) {
                throw new Exception("hash of " + input + " fail: " + output);
            }

        }

        /// <summary>
        /// Cases run in order, and each expected value is compared as an exact base64 string, so a
        /// digest that differs in any character fails.
        /// </summary>
        private static void TestQuickXorHash() {
            TestQuickXorHash("", "AAAAAAAAAAAAAAAAAAAAAAAAAAA="); // empty
            TestQuickXorHash("Sg==", "SgAAAAAAAAAAAAAAAQAAAAAAAAA="); // J (1 character)
            TestQuickXorHash("tbQ=", "taAFAAAAAAAAAAAAAgAAAAAAAAA=");
            TestQuickXorHash("0pZP", "0rDEEwAAAAAAAAAAAwAAAAAAAAA=");
            TestQuickXorHash("jRRDVA==", "jaDAEKgAAAAAAAAABAAAAAAAAAA=");
            TestQuickXorHash("eAV52qE=", "eChAHrQRCgAAAAAABQAAAAAAAAA=");
            TestQuickXorHash("luBZlaT6", "lgBHFipBCn0AAAAABgAAAAAAAAA=");
            TestQuickXorHash("qaApEj66lw==", "qQBFCiTgA11cAgAABwAAAAAAAAA=");
            TestQuickXorHash("/aNzzCFPS/A=", "/RjFHJgRgicsAR4ACAAAAAAAAAA=");
            TestQuickXorHash("n6Neh7p6fFgm", "nxiFFw6hCz3wAQsmCQAAAAAAAAA=");
            TestQuickXorHash("J9iPGCbfZSTNyw==", "J8DGIzBggm+UgQTNUgYAAAAAAAA=");
            TestQuickXorHash("i+UZyUGJKh+ISbk=", "iyhHBpIRhESo4AOIQ0IuAAAAAAA=");
            TestQuickXorHash("h490d57Pqz5q2rtT", "h3tSXv6ybWlrkfyg3ZCbiaWUJJC=");
            TestQuickXorHash("vPgoDjOfO6fm71RxLw==", "vMAHChwwg0/s4BTmdQcV4vACAAA=");
            TestQuickXorHash("XoJ1AsoR4fDYJrDqYs4=", "XhBEHQSgjAiEAx7YPgEs1CEGZwA=");
            TestQuickXorHash("gQaybEqS/4UlDc8e4IJm", "gDCALNigBEn8oxAlZ8AzPAAOQZg=");
            TestQuickXorHash("2fuxhBJXtpWFe8dOfdGeHw==", "O9tHLAghgSvYohKFyMMxnNCHaHg=");
            TestQuickXorHash("XBV6YKU9V7yMakZnFIxIkuU=", "HbplHsBQih5cgReMQYMRzkABRiA=");
            TestQuickXorHash("XJZSOiNO2bmfKnTKD7fztcQX", "/6DCjPUuVfojVqypHeNagSQVE6o=");
            TestQuickXorHash("g8VtAh+2Kf4k0kY5tzji2i2zmA==", "wDNrgwHWAVukwB8kg4YRcnALHIg=");
            TestQuickXorHash("T6LYJIfDh81JrAK309H2JMJTXis=", "zBTHrspn3mEcohlJdIUAbjGNaNg=");
            TestQuickXorHash("DWAAX5/CIfrmErgZa8ot6ZraeSbu", "LR2Z0PjuRYGKQB/mhQAuMrAGZbQ=");
            TestQuickXorHash("N9abi3qy/mC1THZuVLHPpx7SgwtLOA==", "1KTYttCBEen8Hwy1doId3ECFWDw=");
            TestQuickXorHash("LlUe7wHerLqEtbSZLZgZa9u0m7hbiFs=", "TqVZpxs3cN61BnuFvwUtMtECTGQ=");
            TestQuickXorHash("bU2j/0XYdgfPFD4691jV0AOUEUPR4Z5E", "bnLBiLpVgnxVkXhNsIAPdHAPLFQ=");
            TestQuickXorHash("lScPwPsyUsH2T1Qsr31wXtP55Wqbe47Uyg==", "VDMSy8eI26nBHCB0e8gVWPCKPsA=");
            TestQuickXorHash("rJaKh1dLR1k+4hynliTZMGf8Nd4qKKoZiAM=", "r7bjwkl8OYQeNaMcCY8fTmEJEmQ=");
            TestQuickXorHash("pPsT0CPmHrd3Frsnva1pB/z1ytARLeHEYRCo", "Rdg7rCcDomL59pL0s6GuTvqLVqQ=");
            TestQuickXorHash("wSRChaqmrsnMrfB2yqI43eRWbro+f9kBvh+01w==", "YTtloIi6frI7HX3vdLvE7I2iUOA=");
            TestQuickXorHash("apL67KMIRxQeE9k1/RuW09ppPjbF1WeQpTjSWtI=", "CIpedls+ZlSQ654fl+X26+Q7LVU=");
            TestQuickXorHash("53yx0/QgMTVb7OOzHRHbkS7ghyRc+sIXxi7XHKgT", "zfJtLGFgR9DB3Q64fAFIp+S5iOY=");
            TestQuickXorHash("PwXNnutoLLmxD8TTog52k8cQkukmT87TTnDipKLHQw==", "PTaGs7yV3FUyBy/SfU6xJRlCJlI=");
            TestQuickXorHash("NbYXsp5/K6mR+NmHwExjvWeWDJFnXTKWVlzYHoesp2E=", "wjuAuWDiq04qDt1R8hHWDDcwVoQ=");
            TestQuickXorHash("qQ70RB++JAR5ljNv3lJt1PpqETPsckopfonItu18Cr3E", "FkJaeg/0Z5+euShYlLpE2tJh+Lo=");
            TestQuickXorHash("RhzSatQTQ9/RFvpHyQa1WLdkr3nIk6MjJUma998YRtp44A==", "SPN2D29reImAqJezlqV2DLbi8tk=");
            TestQuickXorHash("DND1u1uZ5SqZVpRUk6NxSUdVo7IjjL9zs4A1evDNCDLcXWc=", "S6lBk2hxI2SWBfn7nbEl7D19UUs=");
            TestQuickXorHash("jEi62utFz69JMYHjg1iXy7oO6ZpZSLcVd2B+pjm6BGsv/CWi", "s0lYU9tr/bp9xsnrrjYgRS5EvV8=");
            TestQuickXorHash("hfS3DZZnhy0hv7nJdXLv/oJOtIgAuP9SInt/v8KeuO4/IvVh4A==", "CV+HQCdd2A/e/vdi12f2UU55GLA=");
            TestQuickXorHash("EkPQAC6ymuRrYjIXD/LT/4Vb+7aTjYVZOHzC8GPCEtYDP0+T3Nc=", "kE9H9sEmr3vHBYUiPbvsrcDgSEo=");
            TestQuickXorHash("vtBOGIENG7yQ/N7xNWPNIgy66Gk/I2Ur/ZhdFNUK9/1FCZuu/KeS", "+Fgp3HBimtCzUAyiinj3pkarYTk=");
            TestQuickXorHash("YnF4smoy9hox2jBlJ3VUa4qyCRhOZbWcmFGIiszTT4zAdYHsqJazyg==", "arkIn+ELddmE8N34J9ydyFKW+9w=");
            TestQuickXorHash("0n7nl3YJtipy6yeUbVPWtc2h45WbF9u8hTz5tNwj3dZZwfXWkk+GN3g=", "YJLNK7JR64j9aODWfqDvEe/u6NU=");
            TestQuickXorHash("FnIIPHayc1pHkY4Lh8+zhWwG8xk6Knk/D3cZU1/fOUmRAoJ6CeztvMOL", "22RPOylMtdk7xO/QEQiMli4ql0k=");
            TestQuickXorHash("J82VT7ND0Eg1MorSfJMUhn+qocF7PsUpdQAMrDiHJ2JcPZAHZ2nyuwjoKg==", "pOR5eYfwCLRJbJsidpc1rIJYwtM=");
            TestQuickXorHash("Zbu+78+e35ZIymV5KTDdub5McyI3FEO8fDxs62uWHQ9U3Oh3ZqgaZ30SnmQ=", "DbvbTkgNTgWRqRidA9r1jhtUjro=");
            TestQuickXorHash("lgybK3Da7LEeY5aeeNrqcdHvv6mD1W4cuQ3/rUj2C/CNcSI0cAMw6vtpVY3y", "700RQByn1lRQSSme9npQB/Ye+bY=");
            TestQuickXorHash("jStZgKHv4QyJLvF2bYbIUZi/FscHALfKHAssTXkrV1byVR9eACwW9DNZQRHQwg==", "uwN55He8xgE4g93dH9163xPew4U=");
            TestQuickXorHash("V1PSud3giF5WW72JB/bgtltsWtEB5V+a+wUALOJOGuqztzVXUZYrvoP3XV++gM0=", "U+3ZfUF/6mwOoHJcSHkQkckfTDA=");
            TestQuickXorHash("VXs4t4tfXGiWAL6dlhEMm0YQF0f2w9rzX0CvIVeuW56o6/ec2auMpKeU2VeteEK5", "sq24lSf7wXLH8eigHl07X+qPTps=");
            TestQuickXorHash("bLUn3jLH+HFUsG3ptWTHgNvtr3eEv9lfKBf0jm6uhpqhRwtbEQ7Ovj/hYQf42zfdtQ==", "uC8xrnopGiHebGuwgq607WRQyxQ=");
            TestQuickXorHash("4SVmjtXIL8BB8SfkbR5Cpaljm2jpyUfAhIBf65XmKxHlz9dy5XixgiE/q1lv+esZW/E=", "wxZ0rxkMQEnRNAp8ZgEZLT4RdLM=");
            TestQuickXorHash("pMljctlXeFUqbG3BppyiNbojQO3ygg6nZPeUZaQcVyJ+Clgiw3Q8ntLe8+02ZSfyCc39", "aZEPmNvOXnTt7z7wt+ewV7QGMlg=");
            TestQuickXorHash("C16uQlxsHxMWnV2gJhFPuJ2/guZ4N1YgmNvAwL1yrouGQtwieGx8WvZsmYRnX72JnbVtTw==", "QtlSNqXhVij64MMhKJ3EsDFB/z8=");
            TestQuickXorHash("7ZVDOywvrl3L0GyKjjcNg2CcTI81n2CeUbzdYWcZOSCEnA/xrNHpiK01HOcGh3BbxuS4S6g=", "4NznNJc4nmXeApfiCFTq/H5LbHw=");
            TestQuickXorHash("JXm2tTVqpYuuz2Cc+ZnPusUb8vccPGrzWK2oVwLLl/FjpFoxO9FxGlhnB08iu8Q/XQSdzHn+", "IwE5+2pKNcK366I2k2BzZYPibSI=");
            TestQuickXorHash("TiiU1mxzYBSGZuE+TX0l9USWBilQ7dEml5lLrzNPh75xmhjIK8SGqVAkvIMgAmcMB+raXdMPZg==", "yECGHtgR128ScP4XlvF96eLbIBE=");
            TestQuickXorHash("zz+Q4zi6wh0fCJUFU9yUOqEVxlIA93gybXHOtXIPwQQ44pW4fyh6BRgc1bOneRuSWp85hwlTJl8=", "+3Ef4D6yuoC8J+rbFqU1cegverE=");
            TestQuickXorHash("wSRChaqmrsnMrfB2yqI43eRWbro+f9kBvh+01w==", "YTtloIi6frI7HX3vdLvE7I2iUOA=");
        }

        /// <summary>
        /// Domain used for FError values built in this class. AddDelayedAutoStartRegistryValue
        /// writes the same text as a literal.
        /// </summary>
        private static string GetErrorDomain() {
            return "ProgramErrorDomain";
        }

        /// <summary>
        /// Logs any exception from DoMain before rethrowing it, so startup failures such as an
        /// unknown argument reach the log before the process ends.
        /// </summary>
        static void Main(string[] args) {
            try {
                DoMain(args);
            } catch (Exception e) {
                log.Error("Main threw exception: " + e.ToString());
                throw e;
            }
        }
        static void DoMain(string[] args) {
            // Lowering the priority is best-effort: a failure is logged and startup continues.
            try {
                using (Process proc = Process.GetCurrentProcess()) {
                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
            } catch (Exception e) {
                log.Error("failed to set process priority: " + e.ToString());
            }

            FError error = null;
            // Both registry steps run on every launch, whatever the arguments. They write under
            // HKLM, so they can fail without administrator rights, and a failure only logs the
            // error description.
            if (!Program.AddDelayedAutoStartRegistryValue(Program.SERVICE_NAME, ref error)) {
                log.Error("failed to add delayed-start registry value: " + error.Description);
            }

            if (!Program.AddFeatureBrowserEmulationRegistryKey(ref error)) {
                log.Error("failed to add feature browser emulation registry key: " + error.Description);
            }
            Thread.CurrentThread.Name = "MainThread";
            // With no arguments the process expects to be started by the service control manager,
            // and ServiceBase.Run blocks until the service stops. With two or more arguments
            // neither branch matches, and DoMain returns without doing anything.
            if (args.Length == 0) { //Run as a service
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new WindowsService() };
                ServiceBase.Run(ServicesToRun);
            } else if (args.Length == 1) {
                if (args[0] == "-install") {
                    // InstallService returns early when the service already exists, so running
                    // -install a second time only makes sure the service is started.
                    InstallService();
                    StartService();
                } else if (args[0] == "-uninstall") {
                    // Stopping comes first and waits up to ten seconds for the Stopped state; only
                    // then does the installer remove the service.
                    StopService();
                    UninstallService();
                } else if (args[0] == "-debug") {
                    // Runs the agent inside this console process instead of under the service
                    // control manager.
                    Program.StartDebug();
                } else {
                    // Any other single argument throws, and Main logs the exception and rethrows
                    // it.
                    throw new ArgumentException("unknown argument: " + args[0]);
                }
            }
        }
        /// <summary>
        /// Opens the key under HKLM for writing, creating it with read/write access if it is
        /// absent. It writes the executable's DWORD value only when no value is stored or the
        /// stored value does not equal the constant. Any exception becomes an FError and a false
        /// return, and the finally block closes the key on both paths.
        /// </summary>
        private static bool AddFeatureBrowserEmulationRegistryKey(ref FError error) {
            log.Debug("adding FEATURE_BROWSER_EMULATION registry key for Arq.exe");
            RegistryKey key = null;
            try {
                key = Registry.LocalMachine.OpenSubKey(Program.FEATURE_BROWSER_EMULATION_KEY, true);
                if (key == null) {
                    log.Debug("creating " + Program.FEATURE_BROWSER_EMULATION_KEY);
                    key = Registry.LocalMachine.CreateSubKey(Program.FEATURE_BROWSER_EMULATION_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                object val = key.GetValue("Arq.exe");
                if (val == null || !val.Equals(Program.IE11_FEATURE_BROWSER_EMULATION_VALUE)) {
                    log.Debug("setting " + Program.FEATURE_BROWSER_EMULATION_KEY + " value to " + Program.IE11_FEATURE_BROWSER_EMULATION_VALUE);
                    key.SetValue("Arq.exe", Program.IE11_FEATURE_BROWSER_EMULATION_VALUE, RegistryValueKind.DWord);
                }

            } catch (Exception e) {
                error = new FError(Program.GetErrorDomain(), -1, e.Message);
                return false;
            } finally {
                if (key != null) {
                    key.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Walks System, CurrentControlSet, services and the service name under HKLM. CreateSubKey
        /// opens each level that exists and creates any that is missing. It then sets
        /// DelayedAutostart to 1. A missing System key is reported as an error rather than created.
        /// </summary>
        private static bool AddDelayedAutoStartRegistryValue(string theServiceName, ref FError error) {
            log.Debug("adding DelayedAutoStart registry value");
            RegistryKey key = null;
            try {
                key = Registry.LocalMachine.OpenSubKey("System", true);
                if (key == null) {
                    error = new FError(Program.GetErrorDomain(), -1, "System registry key not found");
                    return false;
                }
                key = key.CreateSubKey("CurrentControlSet");
                key = key.CreateSubKey("services");
                key = key.CreateSubKey(theServiceName);
                key.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
            } catch (Exception e) {
                error = new FError("ProgramErrorDomain", -1, e.Message);
                return false;
            } finally {
                if (key != null) {
                    key.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Switches to per-user folders, starts the controller, then blocks on console input
        /// forever, so the debug process stays up until it is killed.
        /// </summary>
        private static void StartDebug() {
            UserLibrary.UsePerUserFolder = true;
            AgentAppController controller = new AgentAppController();
            controller.StartUp();
            while (true) {
                Console.Read();
            }
        }
        /// <summary>
        /// Reading Status throws when no service by that name is registered, so any exception here
        /// means "not installed".
        /// </summary>
        private static bool IsInstalled() {
            using (ServiceController controller =
               new ServiceController(SERVICE_NAME)) {
                try {
                    ServiceControllerStatus status = controller.Status;
                } catch {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Checks installation before reading Status, which would otherwise throw for an
        /// unregistered service.
        /// </summary>
        private static bool IsRunning() {
            using (ServiceController controller =
               new ServiceController(SERVICE_NAME)) {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Builds an installer for the assembly that contains WindowsService, with no command-line
        /// options. UseNewContext gives each install or uninstall its own InstallContext.
        /// </summary>
        private static AssemblyInstaller GetInstaller() {
            AssemblyInstaller installer = new AssemblyInstaller(
               typeof(WindowsService).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }
        private static void InstallService() {
            if (IsInstalled()) return;

            try {
                using (AssemblyInstaller installer = GetInstaller()) {
                    // The same state dictionary is passed to Install, Commit and Rollback, because
                    // the installer records in it what later steps need in order to finish or undo
                    // the install.
                    IDictionary state = new Hashtable();
                    try {
                        installer.Install(state);
                        installer.Commit(state);
                    } catch {
                        try {
                            installer.Rollback(state);
                        } catch { }
                        throw;
                    }
                }
            } catch {
                throw;
            }
        }
        private static void UninstallService() {
            // Uninstalling a service that is not registered does nothing, so -uninstall can be run
            // more than once.
            if (!IsInstalled()) return;
            try {
                using (AssemblyInstaller installer = GetInstaller()) {
                    IDictionary state = new Hashtable();
                    try {
                        installer.Uninstall(state);
                    } catch {
                        throw;
                    }
                }
            } catch {
                throw;
            }
        }
        private static void StartService() {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController(SERVICE_NAME)) {
                try {
                    // Start is called only when the service is not already running. WaitForStatus
                    // throws a TimeoutException if Running is not reached within ten seconds, and
                    // that exception propagates out of -install.
                    if (controller.Status != ServiceControllerStatus.Running) {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                } catch {
                    throw;
                }
            }
        }
        private static void StopService() {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController(SERVICE_NAME)) {
                try {
                    // Stop is skipped when the service is already stopped. A service that takes
                    // longer than ten seconds makes WaitForStatus throw, which stops -uninstall
                    // before the installer runs.
                    if (controller.Status != ServiceControllerStatus.Stopped) {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                } catch {
                    throw;
                }
            }
        }
    }
}
