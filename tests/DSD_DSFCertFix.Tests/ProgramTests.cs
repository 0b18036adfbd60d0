/*
 * These tests run Program's Main and its service helpers against a fresh temporary folder, used
 * both as ProgramW6432 and as the stub's SERVICES_DIR. The constructor fills that folder with a
 * Running service file and empty plugin files, and makes two self-signed certificates with
 * openssl. Dispose removes both certificates from every store and location pair and then deletes
 * the folder. Each test seeds the stores, runs Main through reflection with its forms closed on
 * idle, and then checks the stores, the plugin files, Program.succeeded and the service file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace DSD_DSFCertFix.Tests
{
    // Runs on Mono's certificate stores (LocalMachine needs root) and on the service stand-in in stubs/.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// These paths are relative to the temp folder: the constructor creates each one, and
        /// PluginsLeft checks whether any remain.
        /// </summary>
        static readonly string[] plugins =
        {
            @"dell\dell foundation services\Dell.Foundation.Agent.Plugins.eDell.dll",
            @"dell\dell foundation services\Dell.Foundation.eDell.Common.dll",
            @"dell\dell foundation services\Dell.Foundation.eDell.Configuration.dll"
        };
        static readonly StoreName[] names = { StoreName.Root, StoreName.My };
        static readonly StoreLocation[] locations = { StoreLocation.LocalMachine, StoreLocation.CurrentUser };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string service;
        readonly X509Certificate2 eDell;
        readonly X509Certificate2 dsd;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // The plugin files are made under ProgramW6432's folder and the stub reads service
            // files from SERVICES_DIR, so both point at the temp folder.
            Environment.SetEnvironmentVariable("ProgramW6432", folder);
            Environment.SetEnvironmentVariable("SERVICES_DIR", folder);
            service = Path.Combine(folder, "Dell Foundation Services");
            // The stub parses this word as the status, so the service starts out Running.
            File.WriteAllText(service, "Running");
            foreach (string plugin in plugins)
                File.WriteAllText(Path.Combine(folder, plugin), "");
            eDell = MakeCertificate("eDellRoot");
            dsd = MakeCertificate("DSDTestProvider");
        }

        public void Dispose()
        {
            // This covers all four pairs whether or not the test added the certificates there, so
            // no test leaves a certificate behind.
            foreach (StoreName name in names)
                foreach (StoreLocation location in locations)
                    Change(name, location, false, eDell, dsd);
            Directory.Delete(folder, true);
        }

        X509Certificate2 MakeCertificate(string issuer)
        {
            string file = Path.Combine(folder, issuer + ".cer");
            // This makes a self-signed DER certificate with the given common name, valid for one
            // day. Its key goes to /dev/null, so only the public certificate is loaded.
            var info = new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -days 1 -outform DER -subj /CN=" + issuer + " -out " + file);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Stderr is read to the end before waiting so that openssl cannot block on a full
                // pipe.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
            return new X509Certificate2(file);
        }

        static void Change(StoreName name, StoreLocation location, bool add, params X509Certificate2[] certs)
        {
            var store = new X509Store(name, location);
            // The store is opened for writing even when the call only removes certificates.
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in certs)
            {
                if (add)
                    store.Add(cert);
                else
                    store.Remove(cert);
            }
            store.Close();
        }

        static bool Stored(X509Certificate2 cert)
        {
            foreach (StoreName name in names)
                foreach (StoreLocation location in locations)
                {
                    var store = new X509Store(name, location);
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so these self-signed, untrusted certificates still match
                    // by thumbprint.
                    bool found = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
                    store.Close();
                    if (found)
                        return true;
                }
            return false;
        }

        bool PluginsLeft()
        {
            return plugins.Any(plugin => File.Exists(Path.Combine(folder, plugin)));
        }

        // Main, with its message box closed as soon as it is shown.
        static void RunMain()
        {
            // This is reset so that each assertion reflects only the run that follows.
            Program.succeeded = false;
            EventHandler close = (sender, e) =>
            {
                // ToArray copies the list first, because closing a form removes it from OpenForms
                // during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    form.Close();
            };
            // Idle fires once the message box's loop is waiting, so the box closes without a
            // click.
            Application.Idle += close;
            try
            {
                // Main is non-public, so it is found by reflection and called with an empty
                // argument array.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Application.Idle -= close;
            }
        }

        [Fact]
        public void MainRemovesCertificatesAndPluginsAndRestartsService()
        {
            // Both certificates go into all four pairs, including LocalMachine Root.
            foreach (StoreName name in names)
                foreach (StoreLocation location in locations)
                    Change(name, location, true, eDell, dsd);

            RunMain();

            Assert.False(Stored(eDell));
            Assert.False(Stored(dsd));
            Assert.False(PluginsLeft());
            Assert.True(Program.succeeded);
            Assert.Equal("Running", File.ReadAllText(service).Trim());
        }

        [Fact]
        public void MainCleansEveryStoreAndDeletesPluginsOnlyForLocalMachineEDellRoot()
        {
            // In the first run the certificates are only in CurrentUser My: they must still be
            // removed, but the plugins must survive.
            Change(StoreName.My, StoreLocation.CurrentUser, true, eDell, dsd);
            RunMain();
            Assert.False(Stored(eDell));
            Assert.False(Stored(dsd));
            Assert.True(PluginsLeft());
            Assert.True(Program.succeeded);

            // eDellRoot in LocalMachine Root is the case that must trigger plugin deletion.
            Change(StoreName.Root, StoreLocation.LocalMachine, true, eDell);
            RunMain();
            Assert.False(Stored(eDell));
            Assert.False(PluginsLeft());

            // A third run finds nothing to remove and must leave succeeded false.
            RunMain();
            Assert.False(Program.succeeded);
        }

        [Fact]
        public void StopAndRestartService()
        {
            // Stopping and restarting flips the stub's status file. A service with no file makes
            // the stub throw, and StopService must turn that into false.
            Assert.True(Program.StopService("Dell Foundation Services", 1000));
            Assert.Equal("Stopped", File.ReadAllText(service).Trim());
            Program.RestartService("Dell Foundation Services", 1000);
            Assert.Equal("Running", File.ReadAllText(service).Trim());
            Assert.False(Program.StopService("Missing Service", 1000));
        }
    }
}
