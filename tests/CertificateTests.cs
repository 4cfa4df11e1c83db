/*
 * Checks the proxy's certificate authority: the root is written to proxy-ca.cer and an owner-only
 * proxy-ca.pfx, reloaded from the pfx once the in-memory copy is cleared, and re-installed into
 * the user's root store. Leaves are cached per host name, chain to that root, and are replaced
 * when discarded or pushed out by other hosts.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace LegendOnlineCefClient.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void The_root_is_saved_reloaded_and_trusted_once_installed()
        {
            X509Certificate2 root = CachingProxyCertificate.GetOrCreateRootCertificate();
            Assert.Equal(root.RawData, File.ReadAllBytes(Path.Combine(AppPaths.UserDataDir, "proxy-ca.cer")));
            // proxy-ca.pfx holds the root's private key, so only its owner may read it.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx")));

            // A later run reloads proxy-ca.pfx.
            typeof(CachingProxyCertificate).GetField("rootCertificate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            X509Certificate2 reloaded = CachingProxyCertificate.GetOrCreateRootCertificate();
            // A different object with the same thumbprint and a private key shows the root was
            // read back from proxy-ca.pfx, not made anew.
            Assert.NotSame(root, reloaded);
            Assert.Equal(root.Thumbprint, reloaded.Thumbprint);
            Assert.True(reloaded.HasPrivateKey);

            // The module initializer in Harness already installed the root, so it is removed here
            // to see the trust check fail before the silent install restores it.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(root);
            }
            Assert.False(CachingProxyCertificate.IsRootCertificateTrusted());
            Assert.True(CachingProxyCertificate.TryInstallRootCertificateSilently());
            Assert.True(CachingProxyCertificate.IsRootCertificateTrusted());
        }

        [Fact]
        public void Leaves_are_kept_per_host_until_discarded_or_evicted()
        {
            X509Certificate2 leaf = CachingProxyCertificate.GetOrCreateLeafCertificate("leaf.test");
            Assert.Same(leaf, CachingProxyCertificate.GetOrCreateLeafCertificate("leaf.test"));
            Assert.True(leaf.MatchesHostname("leaf.test"));
            using (var chain = new X509Chain())
            {
                // Revocation checking is off, so the build depends only on the chain, whose last
                // element must be the proxy's root.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Assert.True(chain.Build(leaf));
                Assert.Equal(CachingProxyCertificate.GetOrCreateRootCertificate().Thumbprint, chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint);
            }

            CachingProxyCertificate.DiscardLeafCertificate("leaf.test");
            X509Certificate2 fresh = CachingProxyCertificate.GetOrCreateLeafCertificate("leaf.test");
            Assert.NotSame(leaf, fresh);

            // After leaves for 64 other hosts, leaf.test is expected to be gone from the cache, so
            // asking again yields a new certificate.
            for (int i = 0; i < 64; i++)
            {
                CachingProxyCertificate.GetOrCreateLeafCertificate("host" + i + ".test");
            }
            Assert.NotSame(fresh, CachingProxyCertificate.GetOrCreateLeafCertificate("leaf.test"));
        }
    }
}
