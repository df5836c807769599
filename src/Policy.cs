/*
 * Loads, verifies and caches a signed pricing policy, then answers pricing questions about it for
 * a given UTC instant. A feed or cache file holds a JSON envelope with a base64 payload and an RSA
 * signature. PolicyClient.Verify checks the signature against an embedded public key, deserializes
 * the payload into PricingPolicy and runs Validate. Accept then enforces revision order and
 * publishes a new PolicySnapshot under the gate lock; most later changes also swap in a fresh
 * snapshot rather than editing one. Refresh downloads the feed on the thread pool, one download at
 * a time, and raises Changed when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace DeepSeekTray
{
    /// <summary>
    /// Envelope read before anything is trusted: Payload is the base64 of the policy JSON bytes,
    /// Signature is the base64 RSA signature over exactly those bytes, and Verify requires KeyId to
    /// equal one fixed id.
    /// </summary>
    [DataContract]
    public class SignedPolicy
    {
        [DataMember(Name="keyId")] public string KeyId;
        [DataMember(Name="payload")] public string Payload;
        [DataMember(Name="signature")] public string Signature;
    }

    [DataContract]
    public class PriceSet
    {
        /// <summary>
        /// Prices stay as JSON strings and are parsed only when Values is read, so a malformed
        /// price surfaces there; Validate reads Values to force that check.
        /// </summary>
        [DataMember(Name="cacheHit")] public string CacheHit;
        [DataMember(Name="cacheMiss")] public string CacheMiss;
        [DataMember(Name="output")] public string Output;

        /// <summary>
        /// Index order is hit, miss, output; Validate and Savings depend on it. Each read parses
        /// the strings again and throws InvalidDataException on any bad value.
        /// </summary>
        public decimal[] Values
        {
            get
            {
                return new decimal[] { Money(CacheHit), Money(CacheMiss), Money(Output) };
            }
        }

        private static decimal Money(string text)
        {
            decimal value;
            // AllowDecimalPoint alone admits no sign, exponent, thousands separator or surrounding
            // whitespace, so "0.28" parses while "-1", "1e3" and null fail. Accepted values run
            // from 0 to 100000 inclusive.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || value < 0 || value > 100000)
            {
                throw new InvalidDataException("Invalid token price");
            }
            return value;
        }
    }

    [DataContract]
    public class ModelPrices
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="currency")] public string Currency;
        /// <summary>
        /// Validate accepts only 1000000, so every price is per million tokens.
        /// </summary>
        [DataMember(Name="tokenUnit")] public int TokenUnit;
        [DataMember(Name="offPeak")] public PriceSet OffPeak;
        [DataMember(Name="peak")] public PriceSet Peak;
        [DataMember(Name="standard")] public PriceSet Standard;
    }

    [DataContract]
    public class RateWindow
    {
        /// <summary>
        /// Minutes after midnight on the schedule clock, each from 0 to 1439. An end below the
        /// start runs past midnight: 990 to 30 is 16:30 until 00:30 the next day.
        /// </summary>
        [DataMember(Name="startMinute")] public int StartMinute;
        [DataMember(Name="endMinute")] public int EndMinute;
    }

    [DataContract]
    public class PricingPolicy
    {
        [DataMember(Name="schemaVersion")] public int SchemaVersion;
        [DataMember(Name="revision")] public long Revision;
        [DataMember(Name="policyId")] public string PolicyId;
        [DataMember(Name="publishedAtUtc")] public string PublishedAtUtc;
        [DataMember(Name="sourceVerifiedAtUtc")] public string SourceVerifiedAtUtc;
        [DataMember(Name="sourceCheckedAtUtc")] public string SourceCheckedAtUtc;
        [DataMember(Name="sourceStatus")] public string SourceStatus;
        [DataMember(Name="sourceMessage")] public string SourceMessage;
        [DataMember(Name="sourceUrl")] public string SourceUrl;
        [DataMember(Name="expiresAtUtc")] public string ExpiresAtUtc;
        [DataMember(Name="effectiveFromUtc")] public string EffectiveFromUtc;
        [DataMember(Name="mode")] public string Mode;
        [DataMember(Name="scheduleTimezone")] public string ScheduleTimezone;
        [DataMember(Name="holidayTimezone")] public string HolidayTimezone;
        /// <summary>
        /// DayOfWeek numbering, 0 for Sunday through 6, matched against (int)day.DayOfWeek when
        /// peak blocks are built.
        /// </summary>
        [DataMember(Name="weekdays")] public int[] Weekdays;
        [DataMember(Name="windows")] public RateWindow[] Windows;
        [DataMember(Name="holidayExempt")] public bool HolidayExempt;
        /// <summary>
        /// yyyy-MM-dd Beijing dates; Validate requires each one to fall within
        /// CalendarFrom..CalendarValidThrough inclusive.
        /// </summary>
        [DataMember(Name="holidayDates")] public string[] HolidayDates;
        [DataMember(Name="calendarFrom")] public string CalendarFrom;
        [DataMember(Name="calendarValidThrough")] public string CalendarValidThrough;
        [DataMember(Name="models")] public ModelPrices[] Models;
        /// <summary>
        /// At most one successor policy, which replaces this one from its EffectiveFromUtc onward.
        /// Validate forbids a pending policy inside it and checks it with nested set to true.
        /// </summary>
        [DataMember(Name="pendingPolicy")] public PricingPolicy PendingPolicy;

        /// <summary>
        /// Accepts only the exact form yyyy-MM-ddTHH:mm:ssZ, with no fractional seconds or offset,
        /// and returns a DateTime of kind Utc. Any other text throws, which lets callers use it as
        /// a format check.
        /// </summary>
        public static DateTime Utc(string value)
        {
            return DateTime.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Members missing from the JSON keep their defaults (null or 0). Malformed JSON throws a
        /// serialization exception; Refresh counts that as a rejected update, not as a network
        /// failure.
        /// </summary>
        public static T Read<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static byte[] Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Linear search. It assumes Models is non-null, which Validate ensures, and returns null
        /// when no id matches. Ids are unique once validated.
        /// </summary>
        public ModelPrices FindModel(string id)
        {
            foreach (ModelPrices model in Models)
            {
                if (model.Id == id) return model;
            }
            return null;
        }

        /// <summary>
        /// The pending policy takes over at its effective instant inclusive, so now must be a UTC
        /// time for the comparison to hold.
        /// </summary>
        public PricingPolicy At(DateTime now)
        {
            return PendingPolicy != null && Utc(PendingPolicy.EffectiveFromUtc) <= now ? PendingPolicy : this;
        }

        /// <summary>
        /// With nested true it skips the revision and all source and freshness fields, which only
        /// the outer policy carries. Rule breaks throw InvalidDataException; malformed timestamps
        /// or dates throw from the parse calls instead.
        /// </summary>
        public void Validate(bool nested = false)
        {
            if (SchemaVersion != 1 || (!nested && Revision < 1) || String.IsNullOrEmpty(PolicyId) || PolicyId.Length > 128)
            {
                throw new InvalidDataException("Unsupported policy version");
            }
            if (!nested)
            {
                // Verification may be at most 5 minutes after publication. Expiry must lie between
                // verification and 48 hours after it: verified at 10:00 allows an expiry from
                // 10:00 that day up to 10:00 two days later.
                DateTime verified = Utc(SourceVerifiedAtUtc);
                DateTime published = Utc(PublishedAtUtc);
                // The source address must match this text exactly, and the status must be one of
                // the three listed values.
                if (SourceUrl != "https://api-docs.deepseek.com/quick_start/pricing/" || (SourceStatus != "current" && SourceStatus != "unavailable" && SourceStatus != "reviewRequired"))
                    throw new InvalidDataException("Invalid policy source status");
                if (verified > published.AddMinutes(5) || Utc(ExpiresAtUtc) > verified.AddHours(48) || Utc(ExpiresAtUtc) < verified)
                {
                    throw new InvalidDataException("Invalid policy freshness");
                }
            }
            // Parsed only so that a malformed effective time throws here rather than later in At
            // or Problem.
            Utc(EffectiveFromUtc);
            if (Mode != "scheduled" && Mode != "flat") throw new InvalidDataException("Unsupported pricing policy");
            if (ScheduleTimezone != "UTC" && ScheduleTimezone != "China Standard Time") throw new InvalidDataException("Unsupported schedule timezone");
            if (HolidayTimezone != "China Standard Time") throw new InvalidDataException("Unsupported holiday timezone");
            // From 1 to 20 models.
            if (Models == null || Models.Length == 0 || Models.Length > 20) throw new InvalidDataException("Missing models");
            HashSet<string> ids = new HashSet<string>();
            foreach (ModelPrices model in Models)
            {
                // HashSet.Add returns false on a repeated id, so duplicates are rejected along
                // with empty or overlong ids and names.
                if (String.IsNullOrEmpty(model.Id) || model.Id.Length > 80 || !ids.Add(model.Id) ||
                    String.IsNullOrEmpty(model.Name) || model.Name.Length > 100 || model.Currency != "USD" || model.TokenUnit != 1000000)
                {
                    throw new InvalidDataException("Unsupported model or currency");
                }
                if (Mode == "flat")
                {
                    if (model.Standard == null) throw new InvalidDataException("Missing standard prices");
                    // Reading Values parses all three standard prices and throws on a bad one; the
                    // array is not kept.
                    decimal[] standard = model.Standard.Values;
                }
                else
                {
                    if (model.Peak == null || model.OffPeak == null) throw new InvalidDataException("Missing tier prices");
                    decimal[] peak = model.Peak.Values;
                    decimal[] off = model.OffPeak.Values;
                    // Each off-peak price may equal its peak price but never exceed it.
                    for (int i = 0; i < 3; i++) if (off[i] > peak[i]) throw new InvalidDataException("Invalid discount prices");
                }
            }
            // Both arrays must be present even in flat mode, where they may be empty.
            if (Windows == null || Weekdays == null || Windows.Length > 16 || Weekdays.Length > 7) throw new InvalidDataException("Invalid schedule");
            if (Mode == "scheduled" && (Windows.Length == 0 || Weekdays.Length == 0)) throw new InvalidDataException("Missing peak schedule");
            foreach (int day in Weekdays) if (day < 0 || day > 6) throw new InvalidDataException("Invalid weekday");
            foreach (RateWindow window in Windows)
            {
                // A zero-length window is rejected; an end below the start is allowed and crosses
                // midnight.
                if (window.StartMinute < 0 || window.StartMinute >= 1440 || window.EndMinute < 0 || window.EndMinute >= 1440 || window.StartMinute == window.EndMinute)
                    throw new InvalidDataException("Invalid rate window");
            }
            if (HolidayDates == null || HolidayDates.Length > 1000) throw new InvalidDataException("Invalid holiday calendar");
            // Plain calendar dates with no time part. The coverage range is inclusive at both
            // ends.
            DateTime from = DateTime.ParseExact(CalendarFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime through = DateTime.ParseExact(CalendarValidThrough, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (from > through) throw new InvalidDataException("Invalid calendar coverage");
            foreach (string date in HolidayDates)
            {
                DateTime holiday = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (holiday < from || holiday > through) throw new InvalidDataException("Holiday outside calendar coverage");
            }
            // The outer pass allows one pending level; the nested pass throws if another pending
            // policy appears beneath it.
            if (PendingPolicy != null)
            {
                if (nested || PendingPolicy.PendingPolicy != null) throw new InvalidDataException("Nested pending policy");
                PendingPolicy.Validate(true);
            }
        }
    }

    /// <summary>
    /// View of one accepted policy plus download state, for the UI to read. PolicyClient replaces
    /// the whole object instead of changing a published one, so a reader holding a reference sees a
    /// consistent set of fields.
    /// </summary>
    public class PolicySnapshot
    {
        public PricingPolicy Policy;
        /// <summary>
        /// Default id until the PolicyClient constructor loads model.txt or SelectModel changes it.
        /// </summary>
        public string SelectedModel = "deepseek-flash";
        public bool Offline;
        public bool UpdateRejected;
        public string DownloadMessage;
        public DateTime? DownloadedAtUtc;

        public ModelPrices Model(DateTime now)
        {
            return Policy == null ? null : Policy.At(now).FindModel(SelectedModel);
        }

        /// <summary>
        /// Checks run in order and the first match is returned; null means prices may be shown.
        /// Expiry and verification time always come from the outer policy, even after a pending one
        /// takes over.
        /// </summary>
        public string Problem(DateTime now)
        {
            if (Policy == null) return "Pricing unavailable — checking official policy";
            if (UpdateRejected) return "Latest update could not be verified";
            if (Policy.SourceStatus == "reviewRequired") return "Pricing policy changed — review required";
            // Verification time more than 5 minutes ahead of now means the local clock is behind
            // the feed's clock.
            if (PricingPolicy.Utc(Policy.SourceVerifiedAtUtc) > now.AddMinutes(5)) return "Clock differs from policy verification time";
            if (now >= PricingPolicy.Utc(Policy.ExpiresAtUtc)) return "Pricing verification expired";
            PricingPolicy active = Policy.At(now);
            // At returns the pending policy only once it is in force, so this fires only when the
            // outer policy itself is not yet effective.
            if (now < PricingPolicy.Utc(active.EffectiveFromUtc)) return "Pricing policy is not effective yet";
            if (active.FindModel(SelectedModel) == null) return "Selected model is no longer listed";
            // Fixed UTC+8 gives the Beijing date: 20:00 UTC already falls on the next Beijing day.
            // Ordinal comparison works because yyyy-MM-dd strings sort in date order.
            string beijingDate = now.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (active.HolidayExempt && (String.CompareOrdinal(beijingDate, active.CalendarFrom) < 0 || String.CompareOrdinal(beijingDate, active.CalendarValidThrough) > 0))
                return "Holiday calendar needs updating";
            return null;
        }

        /// <summary>
        /// Any Problem yields Unknown, so the timeline paints times beyond expiry in the unknown
        /// colour. Otherwise flat mode gives Flat and scheduled mode checks the merged peak blocks.
        /// </summary>
        public RateState State(DateTime now)
        {
            if (Problem(now) != null) return RateState.Unknown;
            PricingPolicy active = Policy.At(now);
            return active.Mode == "flat" ? RateState.Flat : DeepSeekSchedule.IsPeakHour(active, now) ? RateState.Peak : RateState.OffPeak;
        }

        /// <summary>
        /// Shows the verification time in local time, marked cached whenever the snapshot is
        /// offline or the source status is not current.
        /// </summary>
        public string Freshness(DateTime now)
        {
            if (Policy == null) return DownloadMessage ?? "Waiting for the first verified update";
            return String.Format("Source verified: {0:g} local · {1}", PricingPolicy.Utc(Policy.SourceVerifiedAtUtc).ToLocalTime(), Offline || Policy.SourceStatus != "current" ? "Cached / offline" : "Official source checked");
        }

        /// <summary>
        /// Discount per price is (1 - offPeak / peak) * 100, or 0 when peak is 0: peak 0.28 and
        /// off-peak 0.07 give 75. Three equal figures collapse to "75% lower".
        /// </summary>
        public string Savings(DateTime now)
        {
            ModelPrices model = Model(now);
            // Model returns null while Policy is null, so Policy.At is reached only with a policy
            // present.
            if (model == null || Policy.At(now).Mode == "flat") return "No scheduled discount";
            decimal[] peak = model.Peak.Values;
            decimal[] off = model.OffPeak.Values;
            decimal[] percent = new decimal[3];
            for (int i = 0; i < 3; i++) percent[i] = peak[i] == 0 ? 0 : (1 - off[i] / peak[i]) * 100;
            // Compares the unrounded decimals, so figures that differ only beyond two places still
            // produce the three-part text.
            if (percent[0] == percent[1] && percent[1] == percent[2])
                return percent[0].ToString("0.##", CultureInfo.InvariantCulture) + "% lower";
            return String.Format(CultureInfo.InvariantCulture, "Savings: hit {0:0.##}%, miss {1:0.##}%, output {2:0.##}%", percent[0], percent[1], percent[2]);
        }
    }

    public class PolicyClient
    {
        public const string FeedUrl = "https://policy.example/deepseek-primetime/policy.json";
        /// <summary>
        /// Guards snapshot and lastRaw. etag is touched only by the refresh worker, which busy
        /// limits to one at a time.
        /// </summary>
        private readonly object gate = new object();
        private readonly string cachePath;
        private readonly string modelPath;
        private readonly string publicKey;
        private readonly string feedUrl;
        /// <summary>
        /// Exact bytes of the last accepted envelope, so a feed repeating a revision number must
        /// repeat its content byte for byte.
        /// </summary>
        private byte[] lastRaw;
        private string etag;
        /// <summary>
        /// 0 when idle and 1 while a download runs; Refresh sets it with Interlocked.Exchange and
        /// the worker clears it in its finally block.
        /// </summary>
        private int busy;
        private PolicySnapshot snapshot = new PolicySnapshot();

        public event Action Changed;

        /// <summary>
        /// Returns the current snapshot object; a caller should read it once and use that
        /// reference, since a later read may return a newer snapshot.
        /// </summary>
        public PolicySnapshot Snapshot { get { lock (gate) return snapshot; } }
        public bool IsChecking { get { return Interlocked.CompareExchange(ref busy, 0, 0) != 0; } }

        /// <summary>
        /// The cache, the model choice and the instance lock live here.
        /// </summary>
        public static string DataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeepSeekPrimetime"); } }

        /// <summary>
        /// Reads the public key from an embedded resource; the DEEPSEEK_PRIMETIME_FEED_URL
        /// environment variable can replace the default feed address.
        /// </summary>
        public PolicyClient() : this(DataFolder, ReadPublicKey(), Environment.GetEnvironmentVariable("DEEPSEEK_PRIMETIME_FEED_URL") ?? FeedUrl) { }
        /// <summary>
        /// Loads the saved model before the cache so that Accept carries it into the snapshot it
        /// creates. A cached policy that loads is marked Offline because it has not just been
        /// fetched. A cache that fails to load leaves Policy null, and Freshness then shows the
        /// message set below.
        /// </summary>
        public PolicyClient(string directory, string key, string url)
        {
            cachePath = Path.Combine(directory, "policy.json");
            modelPath = Path.Combine(directory, "model.txt");
            publicKey = key;
            feedUrl = url;
            try
            {
                if (File.Exists(modelPath))
                {
                    string saved = File.ReadAllText(modelPath).Trim();
                    // After trimming, a saved id of 1 to 79 characters is used; any read error is
                    // ignored and the default stays.
                    if (saved.Length > 0 && saved.Length < 80) snapshot.SelectedModel = saved;
                }
            }
            catch { }
            try
            {
                if (File.Exists(cachePath))
                {
                    byte[] saved = File.ReadAllBytes(cachePath);
                    // Verify does not compare expiry with now, so an expired cache is still loaded
                    // and Problem reports the expiry.
                    Accept(saved, DateTime.UtcNow, false);
                    lock (gate) snapshot.Offline = true;
                }
            }
            catch (Exception)
            {
                snapshot.DownloadMessage = "Saved policy could not be verified";
            }
        }

        /// <summary>
        /// The resource name must match exactly; without it the stream is null and constructing the
        /// default client fails.
        /// </summary>
        private static string ReadPublicKey()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("policy-public-key.xml"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Checks run from cheapest to strongest: size cap, envelope parse, key id, base64
        /// decoding, then a PKCS#1 v1.5 SHA-256 signature check over the payload bytes. Only a
        /// payload that passes the signature check is deserialized and validated.
        /// </summary>
        public PricingPolicy Verify(byte[] raw, DateTime now)
        {
            if (raw.Length > 512 * 1024) throw new InvalidDataException("Policy exceeds size limit");
            SignedPolicy signed = PricingPolicy.Read<SignedPolicy>(raw);
            if (signed.KeyId != "primetime-2026-1") throw new InvalidDataException("Unknown signing key");
            byte[] payload = Convert.FromBase64String(signed.Payload);
            byte[] signature = Convert.FromBase64String(signed.Signature);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Policy signature is invalid");
            }
            PricingPolicy policy = PricingPolicy.Read<PricingPolicy>(payload);
            policy.Validate();
            // Publication more than 5 minutes after now is rejected, the same tolerance Validate
            // and Problem use.
            if (PricingPolicy.Utc(policy.PublishedAtUtc) > now.AddMinutes(5)) throw new InvalidDataException("Feed publication is in the future");
            return policy;
        }

        /// <summary>
        /// Verifies outside the lock, then under it requires the revision to not go down, and
        /// identical bytes when it stays the same. The file is saved before the snapshot changes,
        /// so a failed save leaves both snapshot and lastRaw as they were. The new snapshot clears
        /// Offline, UpdateRejected and DownloadMessage; any rejection throws and leaves the
        /// snapshot unchanged.
        /// </summary>
        public void Accept(byte[] raw, DateTime now, bool persist)
        {
            PricingPolicy policy = Verify(raw, now);
            lock (gate)
            {
                if (snapshot.Policy != null && policy.Revision < snapshot.Policy.Revision) throw new InvalidDataException("Older policy revision rejected");
                if (snapshot.Policy != null && policy.Revision == snapshot.Policy.Revision && lastRaw != null && !Equal(raw, lastRaw))
                    throw new InvalidDataException("Policy revision contents changed");
                if (persist) Save(raw);
                lastRaw = raw;
                snapshot = new PolicySnapshot { Policy = policy, DownloadedAtUtc = persist ? now : (DateTime?)null, SelectedModel = snapshot.SelectedModel };
            }
        }

        /// <summary>
        /// Byte-wise equality that stops at the first length or byte mismatch.
        /// </summary>
        private static bool Equal(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>
        /// Writes a .tmp file flushed to disk, then swaps it in with File.Replace, or File.Move
        /// when no cache exists yet, so the cache file is replaced whole rather than rewritten in
        /// place.
        /// </summary>
        private void Save(byte[] raw)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
            string temporary = cachePath + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(raw, 0, raw.Length);
                stream.Flush(true);
            }
            if (File.Exists(cachePath)) File.Replace(temporary, cachePath, null);
            else File.Move(temporary, cachePath);
        }

        /// <summary>
        /// Ignores ids not offered by the policy in force now. All other snapshot fields are
        /// copied, failures to save the choice are ignored, and Changed is raised after the lock is
        /// released.
        /// </summary>
        public void SelectModel(string id)
        {
            lock (gate)
            {
                if (snapshot.Policy == null || snapshot.Policy.At(DateTime.UtcNow).FindModel(id) == null) return;
                snapshot = new PolicySnapshot { Policy = snapshot.Policy, Offline = snapshot.Offline, UpdateRejected = snapshot.UpdateRejected, DownloadMessage = snapshot.DownloadMessage, DownloadedAtUtc = snapshot.DownloadedAtUtc, SelectedModel = id };
                try { Directory.CreateDirectory(Path.GetDirectoryName(modelPath)); File.WriteAllText(modelPath, id); } catch { }
            }
            RaiseChanged();
        }

        /// <summary>
        /// Returns at once if a download is already running. Completion, success or not, raises
        /// Changed on a thread-pool thread, so UI handlers must marshal to their own thread.
        /// </summary>
        public void Refresh()
        {
            if (Interlocked.Exchange(ref busy, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Adds TLS 1.2 to the allowed protocols without removing any others.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(feedUrl);
                    request.Timeout = 15000;
                    request.ReadWriteTimeout = 15000;
                    // A redirect is not followed; it ends up as an unexpected status and counts as
                    // unavailable.
                    request.AllowAutoRedirect = false;
                    request.UserAgent = "DeepSeekPrimetime/0.2.0";
                    // Sends the ETag of the last accepted body, so the server can reply 304 with
                    // no body.
                    if (etag != null) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream buffer = new MemoryStream())
                        {

                            // A 304 keeps the current policy and reaches MarkUnchanged, which
                            // clears the offline and rejection flags.
                            if (response.StatusCode == HttpStatusCode.NotModified) { MarkUnchanged(); return; }
                            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Unexpected policy response");
                            byte[] chunk = new byte[8192];
                            int read;
                            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                buffer.Write(chunk, 0, read);
                                // Checked after each chunk, so reading stops once the body passes
                                // the same 512 KiB cap that Verify enforces.
                                if (buffer.Length > 512 * 1024) throw new IOException("Policy response exceeds limit");
                            }
                            Accept(buffer.ToArray(), DateTime.UtcNow, true);
                            // Stored only after Accept succeeds, so a rejected body is fetched in
                            // full again next time instead of being answered with 304.
                            etag = response.Headers[HttpResponseHeader.ETag];
                        }
                    }
                    catch (WebException exception)
                    {
                        HttpWebResponse response = exception.Response as HttpWebResponse;
                        // Any WebException other than 304 is rethrown to the outer handler as
                        // unavailable, its response closed first so the connection is not held.
                        if (response == null || response.StatusCode != HttpStatusCode.NotModified) { if (exception.Response != null) exception.Response.Close(); throw; }
                        // 304 delivered as a protocol error: dispose the response and treat it
                        // like the direct 304 path.
                        response.Dispose();
                        MarkUnchanged();
                    }
                }
                catch (Exception exception)
                {
                    // Rejected means the content was bad: a signature or validation failure, a
                    // malformed timestamp, or unparsable JSON. WebException and plain IOException
                    // cases such as timeouts, unexpected status, an oversize body or a 304 with no
                    // cache count only as unavailable.
                    bool rejected = !(exception is WebException) && !(exception is IOException) || exception is InvalidDataException;
                    // Keeps the previous policy, model and download time and marks the snapshot
                    // offline with a message for the failure type.
                    lock (gate) snapshot = new PolicySnapshot { Policy = snapshot.Policy, SelectedModel = snapshot.SelectedModel, DownloadedAtUtc = snapshot.DownloadedAtUtc, Offline = true, UpdateRejected = rejected, DownloadMessage = rejected ? "Update could not be verified; previous data retained" : "Update unavailable; previous data retained" };
                }
                finally
                {
                    // Cleared before Changed fires so a handler can start another Refresh.
                    Interlocked.Exchange(ref busy, 0);
                    RaiseChanged();
                }
            });
        }

        /// <summary>
        /// A 304 means the cached policy still holds, so only the download time is renewed. With no
        /// policy there is nothing to keep, and the IOException reports the update as unavailable.
        /// </summary>
        private void MarkUnchanged()
        {
            lock (gate)
            {
                if (snapshot.Policy == null) throw new IOException("No cached policy for unchanged response");
                snapshot = new PolicySnapshot { Policy = snapshot.Policy, SelectedModel = snapshot.SelectedModel, DownloadedAtUtc = DateTime.UtcNow };
            }
        }

        private void RaiseChanged()
        {
            // Copying the delegate first keeps an unsubscribe on another thread from nulling it
            // between the check and the call.
            Action action = Changed;
            if (action != null) action();
        }
    }
}
