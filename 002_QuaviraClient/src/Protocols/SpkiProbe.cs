/*
 * Probes a TLS endpoint and decides whether its certificates satisfy a set of SHA-256 SPKI pins.
 * ProbeAsync connects, accepts whatever the server sends just to copy it, removes duplicate copies
 * with the leaf kept first, parses optional PEM anchors and passes everything to Evaluate with the
 * current UTC time. Evaluate checks the leaf's hostname and validity period, tries the leaf pin,
 * then builds a chain against only the supplied anchors and the presented intermediates. It
 * succeeds if any chain element matches a pin, comparing strings from Pin by ordinal equality.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Quavira.Protocols;

internal static class SpkiProbe
{
    /// <summary>
    /// Computes the SHA-256 SPKI pin: base64 of SHA256 over the certificate's
    /// SubjectPublicKeyInfo, in DER.
    /// </summary>
    public static string Pin(X509Certificate2 cert)
    {
        // Hashing the DER SubjectPublicKeyInfo rather than the whole certificate ties the pin to
        // the key, so a reissued certificate with the same key keeps the same pin.
        var spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
        return Convert.ToBase64String(SHA256.HashData(spki));
    }

    /// <summary>
    /// Splits a PEM blob into certificates. Unparseable input is swallowed
    /// rather than thrown.
    /// </summary>
    public static List<X509Certificate2> ParseAnchors(string pem)
    {
        var collection = new X509Certificate2Collection();
        // Null, empty or whitespace input yields an empty list, which Evaluate treats as having no
        // anchors.
        if (!string.IsNullOrWhiteSpace(pem))
        {
            try
            {
                collection.ImportFromPem(pem.AsSpan());
            }
            catch (CryptographicException)
            {
            }
        }
        return [.. collection];
    }

    /// <summary>
    /// Decides a verdict from certificates already off the wire.
    /// </summary>
    public static SPKIResult Evaluate(IReadOnlyList<X509Certificate2> certs, string host, IReadOnlyCollection<string> pins, IReadOnlyList<X509Certificate2> anchors, DateTime now)
    {
        // Fail turns the null pin list into an empty one.
        if (certs.Count == 0)
        {
            return SPKIResult.Fail(an.ca.A(), an.ca.a(), null);
        }

        var leaf = certs[0];
        // Pins follow the presented order, so index 0 is the leaf pin, and the full list is
        // reported even on failure.
        var spkis = certs.Select(Pin).ToList();

        // The name check comes before any pin check, so a pinned key under the wrong name still
        // fails.
        if (!leaf.MatchesHostname(host, allowWildcards: true, allowCommonName: true))
        {
            return SPKIResult.Fail(an.ca.B(), leaf.Subject, spkis);
        }

        // NotBefore and NotAfter are local times, so both are converted to UTC before comparing
        // with now.
        if (now < leaf.NotBefore.ToUniversalTime() || now > leaf.NotAfter.ToUniversalTime())
        {
            return SPKIResult.Fail(an.ca.b(), leaf.NotAfter.ToUniversalTime().ToString(an.ca.C()), spkis);
        }

        var pinSet = new HashSet<string>(pins, StringComparer.Ordinal);
        // A leaf pin match succeeds without building a chain, so anchors and intermediates are not
        // consulted.
        if (pinSet.Contains(spkis[0]))
        {
            return new SPKIResult(true, an.ca.c(), an.ca.D(), spkis, an.ca.a());
        }

        // With only the leaf, no matching pin and no anchors there is no intermediate or root to
        // pin against, so the probe fails before building a chain.
        if (certs.Count == 1 && anchors.Count == 0)
        {
            return SPKIResult.Fail(an.ca.d(), an.ca.E(), spkis);
        }

        using var chain = new X509Chain();
        // Only the supplied anchors count as roots, and with downloads and revocation off the
        // result depends only on the given certificates and time.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.VerificationTime = now;
        chain.ChainPolicy.VerificationTimeIgnored = false;
        foreach (var anchor in anchors)
        {
            chain.ChainPolicy.CustomTrustStore.Add(anchor);
        }
        // Index 0 is the leaf passed to Build, so only the rest become candidate intermediates.
        for (var index = 1; index < certs.Count; index++)
        {
            chain.ChainPolicy.ExtraStore.Add(certs[index]);
        }

        if (!chain.Build(leaf))
        {
            var errors = string.Join(an.ca.e(), chain.ChainStatus.Select(status => status.Status.ToString()).Distinct());
            return SPKIResult.Fail(an.ca.F(), an.ca.f() + errors, spkis);
        }

        // Elements run from leaf toward root, so the match reported in the detail is the one
        // closest to the leaf.
        foreach (var element in chain.ChainElements)
        {
            if (pinSet.Contains(Pin(element.Certificate)))
            {
                return new SPKIResult(true, an.ca.c(), an.ca.G(), spkis, element.Certificate.Subject);
            }
        }
        return SPKIResult.Fail(an.ca.F(), an.ca.g(), spkis);
    }

    /// <summary>
    /// Connects to `host`:`port`, puts `sni` in the ClientHello, captures whatever
    /// certificates the server presents and evaluates them against `pins` and the
    /// anchors parsed from `anchorsPem`.
    /// </summary>
    public static async Task<SPKIResult> ProbeAsync(string host, int port, string sni, string[] pins, string anchorsPem, int timeoutMs)
    {
        // The timeout is clamped to 500 ms through 60 s (100 becomes 500), and one token covers
        // both connect and handshake.
        using var timeoutCts = new CancellationTokenSource(Math.Clamp(timeoutMs, 500, 60000));

        var captured = new List<X509Certificate2>();

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            // The callback returns true for every certificate so the handshake can finish and
            // Evaluate judges the copies instead. Raw-data copies outlive the stream, and the leaf
            // may be captured more than once.
            using var ssl = new SslStream(client.GetStream(), false, (_, cert, chain, _) =>
            {
                if (cert != null)
                {
                    captured.Add(X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
                }

                if (chain != null)
                {
                    foreach (var extra in chain.ChainPolicy.ExtraStore)
                    {
                        captured.Add(X509CertificateLoader.LoadCertificate(extra.RawData));
                    }

                    foreach (var element in chain.ChainElements)
                    {
                        captured.Add(X509CertificateLoader.LoadCertificate(element.Certificate.RawData));
                    }
                }

                return true;
            });
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = sni,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return SPKIResult.Fail(an.ca.aI(), an.ca.ai(), null);
        }
        catch (Exception exception) when (exception is SocketException or IOException or AuthenticationException)
        {
            // If certificates were captured before the failure, execution falls through and they
            // are still evaluated.
            if (captured.Count == 0)
            {
                return SPKIResult.Fail(an.ca.aI(), exception.GetBaseException().Message, null);
            }
        }

        if (captured.Count == 0)
        {
            return SPKIResult.Fail(an.ca.aI(), an.ca.aJ(), null);
        }

        // Duplicates are dropped by comparing base64 of the raw DER, keeping the leaf first; a
        // capture of [L, L, I] becomes [L, I].
        var leafRaw = captured[0].RawData;
        var presented = new List<X509Certificate2> { captured[0] };
        var seen = new HashSet<string>(StringComparer.Ordinal)
        {
            Convert.ToBase64String(leafRaw),
        };
        foreach (var cert in captured.Skip(1))
        {
            if (seen.Add(Convert.ToBase64String(cert.RawData)))
            {
                presented.Add(cert);
            }
        }

        var anchors = ParseAnchors(anchorsPem);
        try
        {
            // The hostname is matched against sni, the name sent in the ClientHello, not the host
            // used to connect.
            return Evaluate(presented, sni, pins, anchors, DateTime.UtcNow);
        }
        finally
        {
            // Every captured copy, including duplicates left out of presented, and every anchor is
            // disposed after Evaluate returns. The result holds only strings.
            foreach (var cert in captured.Concat(anchors))
            {
                cert.Dispose();
            }
        }
    }

    /// <summary>
    /// Fail sets Verified to false and replaces a null pin list with an empty one.
    /// </summary>
    internal sealed record SPKIResult(bool Verified, string Status, string Method, List<string> SpkiPins, string Detail)
    {
        public static SPKIResult Fail(string status, string detail = "", List<string> spki = null) =>
            new SPKIResult(false, status, an.ca.a(), spki ?? new List<string>(), detail);
    }
}
