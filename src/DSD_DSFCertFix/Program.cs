/*
 * Stops a Windows service, removes certificates issued under two issuer names from the Root and My
 * stores of both the machine and the current user, and then starts the service again. Main drives
 * the whole run. Plugin DLLs are deleted only when the first certificate sweep finds matches in
 * the machine stores. The static succeeded flag is shared by both removal methods and tells Main
 * which message box to show. The service is stopped first and restarted only after the DLL
 * deletions, so the files are not in use while they are removed.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DSD_DSFCertFix
{
    class Program
    {
        /// <summary>
        /// Set to true by either removal method as soon as it removes any certificate from any of
        /// its four stores. It stays false only when no store held a match.
        /// </summary>
        public static bool succeeded = false;
        static void Main(string[] args)
        {
            // The stop must come before the deletions, because a running service that has the DLLs
            // loaded would keep File.Delete from removing them. A failed or timed-out stop is only
            // logged, and the run carries on.
            StopService("Dell Foundation Services", 60000);
            // The DLLs are deleted only when RemoveDFSCertificate counted a match in a
            // LocalMachine store. Matches found only in CurrentUser stores set succeeded but skip
            // this block.
            if (RemoveDFSCertificate())
            {
                try
                {
                    // The six deletions cover two roots. ProgramW6432 gives the 64-bit Program
                    // Files folder, while SpecialFolder.ProgramFiles gives the folder for the
                    // process's own bitness. File.Delete on a file that does not exist does not
                    // throw, so missing files pass silently.
                    File.Delete(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.Agent.Plugins.eDell.dll"));
                }
                catch (Exception e)
                {
                    // If ProgramW6432 is unset, Path.Combine gets null and throws. The same
                    // Path.Combine call in this logging line then throws again, and the empty
                    // inner catch swallows it, so nothing is printed.
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.Agent.Plugins.eDell.dll"), e.Message);
                    }
                    catch { }
                }
                try
                {
                    File.Delete(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.eDell.Common.dll"));
                }
                catch (Exception e)
                {
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.eDell.Common.dll"), e.Message);
                    }
                    catch { }
                }
                try
                {
                    File.Delete(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.eDell.Configuration.dll"));
                }
                catch (Exception e)
                {
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"dell\dell foundation services\Dell.Foundation.eDell.Configuration.dll"), e.Message);
                    }
                    catch { }
                }
                // SpecialFolder.ProgramFiles is resolved per process bitness. In a 32-bit process
                // on 64-bit Windows these three paths point into the x86 folder, which the
                // ProgramW6432 paths above do not reach.
                try
                {
                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.Agent.Plugins.eDell.dll"));
                }
                catch (Exception e)
                {
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.Agent.Plugins.eDell.dll"), e.Message);
                    }
                    catch { }
                }
                try
                {
                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.eDell.Common.dll"));
                }
                catch (Exception e)
                {
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.eDell.Common.dll"), e.Message);
                    }
                    catch { }
                }
                try
                {
                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.eDell.Configuration.dll"));
                }
                catch (Exception e)
                {
                    try
                    {
                        Console.Write("Unable to delete the plugin: {0}, exception: {1}.", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dell\dell foundation services\Dell.Foundation.eDell.Configuration.dll"), e.Message);
                    }
                    catch { }
                }
            }
            // The service is started whether or not the stop or the deletions succeeded. Starting
            // a service that is already running throws, and RestartService catches that.
            RestartService("Dell Foundation Services", 60000);
            // This runs regardless of the first sweep's result. Its boolean return is not read
            // here, and its effect reaches Main only through succeeded.
            RemoveDSDCertificate();
            // The message reflects any removal by either sweep in any store. It does not depend on
            // the DLL deletions.
            if (succeeded)
                MessageBox.Show("Issue Fixed", "Dell");
            else
                MessageBox.Show("Issue Not Found", "Dell");
        }

        /// <summary>
        /// Reads the service's status and returns true only for Running. A lookup that throws, such
        /// as for a service that does not exist, is logged and gives false.
        /// </summary>
        static bool WindowsServiceIsRunning()
        {
            ServiceControllerStatus status;
            try
            {
                status = GetServiceStatus("Dell Foundation Services");
            }
            catch (Exception e)
            {
                Console.Write("The Windows Service does not seem to exist.", e);
                return false;
            }
            Console.Write("Windows Service status is '{0}'.", status);
            if (status == ServiceControllerStatus.Running)
                return true;
            return false;
        }
        /// <summary>
        /// Returns true once the service reaches Stopped within the timeout, and false if any
        /// exception is thrown. The caller here passes 60000 ms, which is a 60 s wait.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Stop throws InvalidOperationException when the service is already stopped or
                // cannot be found. WaitForStatus throws once the timeout passes, and both cases
                // land in the catch below.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch
            {
                Console.Write("Unable to stop Windows Service.");
            }
            return false;
        }
        /// <summary>
        /// Sweeps LocalMachine Root, LocalMachine My, CurrentUser Root and CurrentUser My in that
        /// order. It removes every certificate whose issuer name matches and sets succeeded for
        /// each one removed. The returned count includes only the two LocalMachine stores, so two
        /// CurrentUser matches alone still return false.
        /// </summary>
        public static bool RemoveDFSCertificate()
        {
            X509Store certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            // IncludeArchived also returns archived certificates, so archived matches are found
            // and removed. Opening LocalMachine stores for writing normally needs administrator
            // rights, and a failure here is not caught.
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            X509Certificate2Collection certs;
            // Passing validOnly as false returns matches whether or not they chain or are expired,
            // so invalid certificates are removed too.
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "eDellRoot", false);
            int cnt = certs.Count;
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "eDellRoot", false);
            // The count is read before the loop, so it reflects the number found rather than the
            // number removed. For example, 1 match in Root plus 2 in My gives cnt 3, and the
            // method returns true.
            cnt += certs.Count;
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            // No count is added for the CurrentUser stores. Their removals show up only through
            // succeeded.
            certStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "eDellRoot", false);
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "eDellRoot", false);
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            // True only when at least one LocalMachine match was found.
            return cnt > 0;
        }
        /// <summary>
        /// Uses the same four-store sweep as RemoveDFSCertificate with the second issuer name. Its
        /// count likewise covers only the LocalMachine stores.
        /// </summary>
        public static bool RemoveDSDCertificate()
        {
            X509Store certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            X509Certificate2Collection certs;
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "DSDTestProvider", false);
            int cnt = certs.Count;
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "DSDTestProvider", false);
            cnt += certs.Count;
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            certStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "DSDTestProvider", false);
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            certs = certStore.Certificates.Find(X509FindType.FindByIssuerName, "DSDTestProvider", false);
            foreach (var cert in certs)
            {
                Console.Out.WriteLine("removing certificate {0}", cert.SubjectName.Name);
                certStore.Remove(cert);
                succeeded = true;
            }
            certStore.Close();

            return cnt > 0;
        }
        /// <summary>
        /// Starts the service and waits up to the timeout for Running. Any exception is logged,
        /// including the one raised when the service is already running or the wait times out.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Console.Write("Error launching Windows Service Admin.", ex);
            }
        }
        /// <summary>
        /// Queries the service on the local machine. Reading Status throws
        /// InvalidOperationException when no service has that name, and WindowsServiceIsRunning
        /// relies on that to report a missing service.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (ServiceController controller = new ServiceController())
            {
                // "." names the local computer for the service controller.
                controller.MachineName = ".";
                controller.ServiceName = serviceName;
                return controller.Status;
            }
        }
    }
}
