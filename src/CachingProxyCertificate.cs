using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace LegendOnlineCefClient
{
    /// <summary>
    /// Generates and persists the root + per-host leaf certificates backing
    /// <see cref="CachingProxy"/>'s TLS interception of the game site.
    /// </summary>
    internal static class CachingProxyCertificate
    {
        private static readonly string RootCertPfxPath = Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx");
        public static readonly string RootCertCerPath = Path.Combine(AppPaths.UserDataDir, "proxy-ca.cer");

        private static readonly object InitLock = new object();
        private static X509Certificate2 rootCertificate;

        private static readonly ConcurrentDictionary<string, X509Certificate2> LeafCertificates =
            new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentQueue<string> LeafCertificateInsertionOrder = new ConcurrentQueue<string>();
        private const int MaxLeafCertificates = 64;

        private static readonly ConcurrentQueue<RSA> SparePrivateKeys = new ConcurrentQueue<RSA>();
        private const int SpareKeyPoolTarget = 6;
        private static int spareKeyRefillInFlight;

        /// <summary>
        /// Keeps a small pool of pre-generated RSA keypairs topped up on a
        /// background thread so a later leaf-certificate creation can skip
        /// the slow key generation step.
        /// </summary>
        public static void WarmSpareKeyPool()
        {
            // This count check is only a cheap early exit. Two callers can both pass it, and the
            // CompareExchange below is what serializes them.
            if (SparePrivateKeys.Count >= SpareKeyPoolTarget)
            {
                return;
            }

            // Only one refill task runs at a time. The flag is 0 when idle and 1 while a task is
            // filling the pool. Losers of the exchange return, because the running task loops
            // until the target is reached.
            if (Interlocked.CompareExchange(ref spareKeyRefillInFlight, 1, 0) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    while (SparePrivateKeys.Count < SpareKeyPoolTarget)
                    {
                        SparePrivateKeys.Enqueue(RSA.Create(2048));
                    }
                }
                finally
                {
                    // Cleared in finally so a failed key generation does not leave the flag stuck
                    // at 1 and block every later refill.
                    Interlocked.Exchange(ref spareKeyRefillInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Hands out a pre-generated spare key when one is available,
        /// otherwise generates one synchronously. Either way the pool gets
        /// topped up in the background afterward.
        /// </summary>
        private static RSA RentPrivateKey()
        {
            // Called on every leaf creation, so the pool refills after each rental. With an empty
            // pool, the caller pays for one synchronous 2048-bit generation.
            RSA key = SparePrivateKeys.TryDequeue(out var spare) ? spare : RSA.Create(2048);
            WarmSpareKeyPool();
            return key;
        }

        /// <summary>
        /// Returns (creating and persisting on first call) the root
        /// certificate. Its .cer public half is what
        /// <see cref="IsRootCertificateTrusted"/> and the install prompt use.
        /// </summary>
        public static X509Certificate2 GetOrCreateRootCertificate()
        {
            // Lock-free fast path: once assigned, the root never changes, so a non-null read can
            // be returned without taking InitLock.
            if (rootCertificate != null)
            {
                return rootCertificate;
            }

            lock (InitLock)
            {
                // Checked again under the lock so two first callers cannot both generate a root
                // and overwrite each other's files.
                if (rootCertificate != null)
                {
                    return rootCertificate;
                }

                // A persisted root is reused so the copy already installed in a trust store keeps
                // matching by thumbprint. Deleting proxy-ca.pfx yields a new root that is no
                // longer trusted.
                if (File.Exists(RootCertPfxPath))
                {
                    rootCertificate = new X509Certificate2(
                        RootCertPfxPath,
                        (string)null,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    return rootCertificate;
                }

                rootCertificate = CreateRootCertificate();

                // The .pfx carries the private key needed to sign leaves on later runs, so only its
                // owner may read it (Windows' per-user folder is private already). The .cer
                // holds only the public half, exported as RootCertCerPath for installing.
#if NET
                if (!OperatingSystem.IsWindows())
                {
                    File.Create(RootCertPfxPath).Dispose();
                    File.SetUnixFileMode(RootCertPfxPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
#endif
                File.WriteAllBytes(RootCertPfxPath, rootCertificate.Export(X509ContentType.Pfx));
                File.WriteAllBytes(RootCertCerPath, rootCertificate.Export(X509ContentType.Cert));

                return rootCertificate;
            }
        }

        private static X509Certificate2 CreateRootCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=Launcher Legend Online BR - Cache Local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the root as a CA so it can sign leaves. The path-length limit of 0 means
                // no intermediate CA may sit below it.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));

                // notBefore is set one day back to tolerate clock skew between this machine and
                // whatever validates the chain.
                var certificate = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(15));

                // Export/reimport with PersistKeySet so the private key survives
                // the process and can sign leaf certificates later.
                return new X509Certificate2(
                    certificate.Export(X509ContentType.Pfx),
                    (string)null,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
        }

        /// <summary>
        /// True when this app's root CA is present in either the machine-wide or the
        /// current-user Trusted Root store (thumbprint match, no private key needed).
        /// </summary>
        public static bool IsRootCertificateTrusted()
        {
            X509Certificate2 root = GetOrCreateRootCertificate();

            // Both stores are searched because the root may have been installed machine-wide by an
            // administrator or per-user by TryInstallRootCertificateSilently.
            foreach (StoreLocation location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                using (var store = new X509Store(StoreName.Root, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Best-effort silent install into the Current User root store (no admin needed).
        /// </summary>
        public static bool TryInstallRootCertificateSilently()
        {
            try
            {
                X509Certificate2 root = GetOrCreateRootCertificate();
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(root);
                }
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a leaf certificate for <paramref name="host"/>, creating and
        /// caching one (signed by <see cref="GetOrCreateRootCertificate"/>) on
        /// first use. Capped at <see cref="MaxLeafCertificates"/> cached hosts —
        /// the oldest is evicted once the limit is reached.
        /// </summary>
        public static X509Certificate2 GetOrCreateLeafCertificate(string host)
        {
            bool isNewEntry = false;
            // GetOrAdd can run the factory on more than one thread for the same host, with only
            // one result kept. isNewEntry may then be true for a caller whose certificate was
            // discarded, so the host can be enqueued twice.
            X509Certificate2 certificate = LeafCertificates.GetOrAdd(host, h =>
            {
                isNewEntry = true;
                return CreateLeafCertificate(h);
            });

            if (isNewEntry)
            {
                LeafCertificateInsertionOrder.Enqueue(host);

                // Eviction is by insertion order, not by last use. A stale queue entry for a host
                // that was discarded or re-added can remove a newer certificate for that host; the
                // next request simply recreates it.
                while (LeafCertificates.Count > MaxLeafCertificates
                       && LeafCertificateInsertionOrder.TryDequeue(out string oldestHost))
                {
                    // Evicted certificates are not disposed, because a connection may still hold
                    // one.
                    LeafCertificates.TryRemove(oldestHost, out _);
                }
            }

            return certificate;
        }

        /// <summary>
        /// Evicts a host's cached leaf certificate without disposing it — safe to
        /// call while a connection is still using the leaf for an in-flight
        /// handshake. A TLS handshake retried for the same host will get a fresh
        /// certificate.
        /// </summary>
        public static void DiscardLeafCertificate(string host)
        {
            LeafCertificates.TryRemove(host, out _);
        }

        private static X509Certificate2 CreateLeafCertificate(string host)
        {
            X509Certificate2 root = GetOrCreateRootCertificate();

            // The rented key is disposed when this block ends. CopyWithPrivateKey produces the
            // returned certificate, which carries its own copy of the key.
            using (RSA leafRsa = RentPrivateKey())
            {
                var req = new CertificateRequest("CN=" + host, leafRsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // A non-CA end-entity certificate; the fields after the first false are ignored.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                // Limits the leaf to TLS server authentication.
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, true));

                var san = new SubjectAlternativeNameBuilder();
                // The host is placed in the SAN because modern Chromium checks subject alternative
                // names, not the CN.
                san.AddDnsName(host);
                req.CertificateExtensions.Add(san.Build());

                // A random 128-bit serial number.
                byte[] serial = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(serial);
                }

                // The leaf's two-year validity must stay within the root's 15-year window, or the
                // chain fails validation once the root expires.
                using (var leaf = req.Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), serial))
                {
                    return leaf.CopyWithPrivateKey(leafRsa);
                }
            }
        }
    }
}
