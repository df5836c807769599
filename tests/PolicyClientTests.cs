/*
 * Tests PolicyClient against policies signed exactly as the feed signs them. It covers a served
 * feed with download, caching and ETag revalidation. It also covers a feed signing with an
 * unrelated key, the revision rules enforced through Accept, and reloading the saved file in a new
 * client. Each test gets its own folder and free loopback URL, so saved policy files never cross
 * between tests.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using DeepSeekTray.Stubs;
using Xunit;

namespace DeepSeekTray.Tests
{
    public class PolicyClientTests
    {
        [Fact]
        public void RefreshDownloadsCachesAndRevalidatesWithEtag()
        {
            string folder = Helpers.NewFolder(), url = Helpers.FreeUrl();
            PolicyFeed feed = new PolicyFeed(Helpers.TemplatePath, Helpers.PrivateKey);
            HttpListener listener = Helpers.Serve(feed, url);
            // Console output is captured because PolicyFeed.Serve prints "method status revision"
            // for each request. Later, the log is the only place the 304 can be seen.
            StringWriter log = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(log);
            try
            {
                PolicyClient client = new PolicyClient(folder, Helpers.PublicKey, url);
                // The first check has no ETag to send, so the feed answers 200 with the signed
                // body, and the client writes policy.json into the folder.
                Helpers.Refresh(client);
                Assert.Equal(Helpers.Template().PolicyId, client.Snapshot.Policy.PolicyId);
                Assert.True(File.Exists(Path.Combine(folder, "policy.json")));
                // Closing the listener ends the feed thread, so the next request finds nothing
                // listening.
                listener.Close();
                Helpers.Refresh(client);
                Assert.Equal("Update unavailable; previous data retained", client.Snapshot.DownloadMessage);
                Assert.True(client.Snapshot.Offline);
                // Back online, the check sends the ETag, gets 304 and keeps the policy.
                listener = Helpers.Serve(feed, url);
                // The same PolicyFeed instance is reused, so its template and revision are
                // unchanged and the ETag matches the one the client stored. A new PolicyFeed would
                // publish again and stamp a new revision.
                Helpers.Refresh(client);
                // The text matches the feed's log format, with method then status.
                Assert.Contains("GET 304", log.ToString());
                Assert.Equal(Helpers.Template().PolicyId, client.Snapshot.Policy.PolicyId);
                Assert.False(client.Snapshot.Offline);
            }
            finally { Console.SetOut(console); listener.Close(); }
        }

        [Fact]
        public void BadSignatureKeepsThePreviousPolicy()
        {
            string folder = Helpers.NewFolder(), url = Helpers.FreeUrl();
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            {
                // A freshly generated 2048-bit key does not pair with PublicKey. Every body this
                // feed serves therefore fails verification.
                HttpListener listener = Helpers.Serve(new PolicyFeed(Helpers.TemplatePath, other.ToXmlString(true)), url);
                PolicyClient client = new PolicyClient(folder, Helpers.PublicKey, url);
                // The client is first given a correctly signed policy, so there is a previous
                // policy to keep.
                client.Accept(Helpers.Signed(Helpers.Template(), DateTime.UtcNow), DateTime.UtcNow, true);
                Helpers.Refresh(client);
                // Closing only after Refresh is safe, because Helpers.Refresh waited for Changed.
                listener.Close();
                Assert.True(client.Snapshot.UpdateRejected);
                Assert.Equal("Update could not be verified; previous data retained", client.Snapshot.DownloadMessage);
                Assert.Equal(Helpers.Template().PolicyId, client.Snapshot.Policy.PolicyId);
            }
        }

        [Fact]
        public void RevisionsNeverGoBackOrChangeTheirBytes()
        {
            PolicyClient client = new PolicyClient(Helpers.NewFolder(), Helpers.PublicKey, Helpers.FreeUrl());
            DateTime now = DateTime.UtcNow;
            // Publish sets the revision to the Unix seconds of its time argument. The first
            // accepted revision therefore equals now in seconds.
            client.Accept(Helpers.Signed(Helpers.Template(), now), now, false);
            // Signing at now minus 10 seconds gives a revision 10 lower, which must be rejected.
            // The same now is passed as the current time both times.
            Assert.Equal("Older policy revision rejected", Assert.Throws<InvalidDataException>(() => client.Accept(Helpers.Signed(Helpers.Template(), now.AddSeconds(-10)), now, false)).Message);
            PricingPolicy changed = Helpers.Template(); changed.PolicyId = "changed";
            // Signing at the same now repeats the revision, but the changed PolicyId changes the
            // payload bytes, so the same revision arrives with different contents.
            Assert.Equal("Policy revision contents changed", Assert.Throws<InvalidDataException>(() => client.Accept(Helpers.Signed(changed, now), now, false)).Message);
            // Neither rejected call replaced the policy first accepted.
            Assert.Equal(Helpers.Template().PolicyId, client.Snapshot.Policy.PolicyId);
        }

        [Fact]
        public void CachedPolicyLoadsOfflineAndABrokenOneIsReported()
        {
            string folder = Helpers.NewFolder();
            // One client accepts and saves a policy. A second client on the same folder then reads
            // it while it is being constructed.
            new PolicyClient(folder, Helpers.PublicKey, Helpers.FreeUrl()).Accept(Helpers.Signed(Helpers.Template(), DateTime.UtcNow), DateTime.UtcNow, true);
            PolicySnapshot cached = new PolicyClient(folder, Helpers.PublicKey, Helpers.FreeUrl()).Snapshot;
            // Nothing listens at the new URL and no refresh has run, so a policy loaded from disk
            // is reported as offline.
            Assert.True(cached.Offline);
            Assert.Contains("Cached / offline", cached.Freshness(DateTime.UtcNow));
            // Replacing the file with an empty JSON object leaves no signature to check.
            File.WriteAllText(Path.Combine(folder, "policy.json"), "{}");
            PolicySnapshot broken = new PolicyClient(folder, Helpers.PublicKey, Helpers.FreeUrl()).Snapshot;
            Assert.Null(broken.Policy);
            Assert.Equal("Saved policy could not be verified", broken.Freshness(DateTime.UtcNow));
        }
    }
}
