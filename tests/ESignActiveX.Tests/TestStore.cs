using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESignActiveX.Tests
{
    /// <summary>
    /// Mono's certificate store, in a folder of the test run's own: the signer's PFX goes in with its key
    /// through certmgr, as the README says. Windows' store names are not case-sensitive, Mono's are, so
    /// "MY" (the name X509Store gives by default) is a link to "My".
    /// </summary>
    public static class TestStore
    {
        public const string Password = "test";
        public static readonly X509Certificate2 Signer;
        public static readonly X509Certificate2 NoKey;

        static TestStore()
        {
            string config = Path.Combine(Path.GetTempPath(), "esign-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Directory.CreateDirectory(Path.Combine(config, ".mono", "certs"));
            Run("ln", "-s My " + Path.Combine(config, ".mono", "certs", "MY"));
            string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx");
            Run("certmgr", "-add -c -p " + Password + " My " + pfx);
            Signer = new X509Certificate2(pfx, Password);
            NoKey = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nokey.cer"));
        }

        /// <summary>The control as the page's host makes it, once the store is ready.</summary>
        public static ESignPDF NewControl()
        {
            return new ESignPDF();
        }

        /// <summary>Runs the action with the certificate added to the store, then takes it out again.</summary>
        public static void With(X509Certificate2 certificate, Action action)
        {
            Change(store => store.Add(certificate));
            try
            {
                action();
            }
            finally
            {
                Change(store => store.Remove(certificate));
            }
        }

        /// <summary>Runs the action with the signer out of the store; its key stays where certmgr put it.</summary>
        public static void Empty(Action action)
        {
            Change(store => store.Remove(Signer));
            try
            {
                action();
            }
            finally
            {
                Change(store => store.Add(new X509Certificate2(Signer.RawData)));
            }
        }

        private static void Change(Action<X509Store> change)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
