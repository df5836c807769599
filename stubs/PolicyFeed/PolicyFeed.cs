// Stands in for the maker's policy feed, which can't be had here. It publishes a policy template
// (stubs/policy.json), signed with stubs/policy-private-key.xml, the pair of the public key that
// src/ ships, so the program's own signature, validation, revision and ETag rules run for real.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DeepSeekTray.Stubs
{
    public class PolicyFeed
    {
        private readonly string templatePath;
        private readonly string privateKey;
        private string template;
        private byte[] body;
        private long revision;

        public PolicyFeed(string templatePath, string privateKey) { this.templatePath = templatePath; this.privateKey = privateKey; }

        public static void Main(string[] args)
        {
            if (args.Length != 2) { Console.WriteLine("Usage: mono PolicyFeed.exe http://127.0.0.1:8765/ stubs/policy.json"); return; }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]); listener.Start();
            Console.WriteLine("Serving {0} at {1}", args[1], args[0]);
            new PolicyFeed(args[1], File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "policy-private-key.xml"))).Serve(listener);
        }

        /// <summary>
        /// Answers one request at a time until the listener stops.
        /// </summary>
        public void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                using (HttpListenerResponse response = context.Response)
                {
                    try
                    {
                        // The same bytes are served until the template changes, since the client
                        // rejects a revision whose bytes differ.
                        string text = File.ReadAllText(templatePath);
                        if (text != template) { body = Publish(text, DateTime.UtcNow); template = text; }
                        string etag = "\"" + revision + "\"";
                        response.Headers[HttpResponseHeader.ETag] = etag;
                        if (context.Request.Headers["If-None-Match"] == etag) response.StatusCode = 304;
                        else { response.ContentType = "application/json"; response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); }
                    }
                    catch (Exception exception) { response.StatusCode = 500; Console.WriteLine(exception.Message); }
                    Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, response.StatusCode, revision);
                }
            }
        }

        /// <summary>
        /// Stamps the template as verified now, valid for 24 hours, with the Unix seconds as its
        /// revision so revisions only grow across restarts.
        /// </summary>
        public byte[] Publish(string text, DateTime now)
        {
            PricingPolicy policy = PricingPolicy.Read<PricingPolicy>(Encoding.UTF8.GetBytes(text));
            revision = policy.Revision = new DateTimeOffset(now).ToUnixTimeSeconds();
            policy.PublishedAtUtc = policy.SourceVerifiedAtUtc = policy.SourceCheckedAtUtc = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            policy.ExpiresAtUtc = now.AddHours(24).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            byte[] payload = PricingPolicy.Write(policy);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateKey);
                return PricingPolicy.Write(new SignedPolicy { KeyId = "primetime-2026-1", Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
            }
        }
    }
}
