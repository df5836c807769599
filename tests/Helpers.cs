/*
 * Shared fixtures for the tests. It loads the policy template and private key from the test output
 * folder, and the public key from a resource in PolicyClient's assembly. It signs policies through
 * PolicyFeed.Publish, so tests get the same bytes a served feed returns. It also makes fresh
 * temporary folders and loopback URLs, runs a feed on a background thread, and reaches private
 * members by reflection. The assembly attribute stops xUnit from running tests in parallel,
 * because they share environment variables, Console output and one message loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DeepSeekTray.Stubs;
using Xunit;

// The tray and dashboard tests share one display, environment and message loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepSeekTray.Tests
{
    internal static class Helpers
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string TemplatePath = Path.Combine(Folder, "policy.json");
        public static readonly string PrivateKey = File.ReadAllText(Path.Combine(Folder, "policy-private-key.xml"));
        /// <summary>
        /// The key comes from the resource embedded beside PolicyClient, so anything signed with
        /// PrivateKey is checked against that embedded copy.
        /// </summary>
        public static readonly string PublicKey = new StreamReader(typeof(PolicyClient).Assembly.GetManifestResourceStream("policy-public-key.xml")).ReadToEnd();

        /// <summary>
        /// Each call parses the file again, so every caller gets its own instance and can edit it
        /// freely.
        /// </summary>
        public static PricingPolicy Template() { return PricingPolicy.Read<PricingPolicy>(File.ReadAllBytes(TemplatePath)); }

        /// <summary>
        /// Signs a policy as the feed stand-in publishes it, stamped as verified at now.
        /// </summary>
        public static byte[] Signed(PricingPolicy policy, DateTime now) { return new PolicyFeed(TemplatePath, PrivateKey).Publish(Encoding.UTF8.GetString(PricingPolicy.Write(policy)), now); }

        /// <summary>
        /// The GUID in "N" form is 32 hex digits, so each call gets a new, empty directory. Nothing
        /// here deletes it.
        /// </summary>
        public static string NewFolder() { string path = Path.Combine(Path.GetTempPath(), "deepseek-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

        public static string FreeUrl()
        {
            // Port 0 lets the system choose a free port. The probe is stopped at once so that an
            // HttpListener can bind the port, or so that a client finds nothing listening there.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return String.Format("http://127.0.0.1:{0}/", port);
        }

        public static HttpListener Serve(PolicyFeed feed, string url)
        {
            HttpListener listener = new HttpListener(); listener.Prefixes.Add(url); listener.Start();
            // The thread is a background thread, so it does not keep the test process alive.
            // Closing the returned listener makes Serve return.
            new Thread(delegate() { feed.Serve(listener); }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Runs Refresh as the program does and waits for its Changed event.
        /// </summary>
        public static void Refresh(PolicyClient client)
        {
            // The handler is attached before Refresh is called, so a Changed raised before Refresh
            // returns is still caught. If nothing arrives within 30 seconds, the assertion fails.
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Action changed = delegate { done.Set(); };
                client.Changed += changed; client.Refresh();
                Assert.True(done.WaitOne(30000)); client.Changed -= changed;
            }
        }

        /// <summary>
        /// These look up private instance members on the object's runtime type. Invoke wraps any
        /// exception the method throws in a TargetInvocationException.
        /// </summary>
        public static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        public static void Call(object owner, string name, params object[] args) { owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args); }
    }
}
