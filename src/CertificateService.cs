using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PelveNo
{
    /// <summary>
    /// Certificate selection and signing. Certificates come from the user's Personal
    /// certificate store (USB tokens need their PKI middleware installed) and from any .pfx
    /// files in the agent folder. Keys stay with the private key provider; the agent only
    /// ever transports the hash to sign and the resulting signature bytes.
    /// </summary>
    internal sealed class CertificateService
    {
        /// <summary>
        /// Only RSA keys are accepted since signing uses RSA PKCS#1 v1.5.
        /// </summary>
        private const string RsaOid = "1.2.840.113549.1.1.1";
        private const int Sha256Length = 32;

        /// <summary>
        /// CryptoAPI provider type for the RSA/AES provider named below.
        /// </summary>
        private const int ProvRsaAes = 24;
        private const string MicrosoftAesProvider = "Microsoft Enhanced RSA and AES Cryptographic Provider";

        private readonly UiDispatcher ui;
        private readonly CertificateFileStore files;

        /// <summary>
        /// Volatile because ForgetSelection may run on another thread than requests.
        /// </summary>
        private volatile string rememberedThumbprint;

        public CertificateService(UiDispatcher ui, CertificateFileStore files)
        {
            this.ui = ui;
            this.files = files;
        }

        /// <summary>Forget the remembered selection; the next request picks or asks again.</summary>
        public void ForgetSelection()
        {
            rememberedThumbprint = null;
            files.Forget();
        }

        public Dictionary<string, object> Select()
        {
            // true: file passwords may be asked for here; signing uses only files already
            // unlocked.
            X509Certificate2Collection candidates = LoadSigningCertificates(true);
            if (candidates.Count == 0)
            {
                throw new AgentException(404, "No valid digital signature certificate found. Plug in your USB token, or put your .pfx certificate file in the LanvoNo Sign Agent folder (next to ralrevel-agent.exe), and try again.");
            }

            // A remembered certificate that is still usable is returned without showing the
            // picker.
            X509Certificate2 selected = FindByThumbprint(candidates, rememberedThumbprint);
            if (selected == null)
            {
                // A single candidate is taken without a dialog.
                selected = candidates.Count == 1
                    ? candidates[0]
                    : ui.Run(delegate(Form owner) { return Pick(candidates, owner); });
            }
            rememberedThumbprint = selected.Thumbprint;
            return Describe(selected);
        }

        public string SignHash(string thumbprint, string hashB64)
        {
            // The hash is validated before certificates are loaded, so bad input fails fast with
            // 400.
            byte[] hash = DecodeHash(hashB64);
            // Only certificates already opened are searched, so signing never shows a password
            // dialog for a file.
            X509Certificate2 certificate = FindByThumbprint(LoadSigningCertificates(false), thumbprint);
            if (certificate == null)
            {
                throw new AgentException(404, "The signing certificate is not available. Plug in your USB token (or keep the certificate file next to ralrevel-agent.exe) and try again.");
            }

            // Runs on the UI thread so provider PIN prompts can show as dialogs of this process.
            byte[] signature = ui.Run(delegate(Form owner) { return SignWithKey(certificate, hash, owner); });
            return Convert.ToBase64String(signature);
        }

        /// <summary>
        /// Store certificates plus certificate files usable for signing, with
        /// duplicates (the same thumbprint in the store and in a file) removed.
        /// </summary>
        private X509Certificate2Collection LoadSigningCertificates(bool unlockFiles)
        {
            List<X509Certificate2> candidates = new List<X509Certificate2>();
            foreach (X509Certificate2 certificate in StoreCertificates())
            {
                candidates.Add(certificate);
            }
            candidates.AddRange(unlockFiles ? files.UnlockAll() : files.Unlocked());

            X509Certificate2Collection result = new X509Certificate2Collection();
            HashSet<String> seen = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (X509Certificate2 certificate in candidates)
            {
                // Unusable certificates are removed before the thumbprint check, so the first
                // usable copy wins; store copies come first.
                if (IsUsableForSigning(certificate) && seen.Add(certificate.Thumbprint))
                    result.Add(certificate);
            }
            return result;
        }

        private static X509Certificate2Collection StoreCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // A copy is returned before Close, since Mono's Close clears the store's own
                // collection; certificates in it stay valid after the store is closed.
                return new X509Certificate2Collection(store.Certificates);
            }
            finally
            {
                store.Close();
            }
        }

        private static bool IsUsableForSigning(X509Certificate2 certificate)
        {
            DateTime now = DateTime.Now;
            // Validity uses local time, as NotBefore and NotAfter are local.
            return certificate.HasPrivateKey
                && now >= certificate.NotBefore
                && now <= certificate.NotAfter
                && certificate.PublicKey.Oid.Value == RsaOid
                && !IsCa(certificate)
                && CanSign(certificate);
        }

        private static bool IsCa(X509Certificate2 certificate)
        {
            foreach (X509Extension extension in certificate.Extensions)
            {
                X509BasicConstraintsExtension basicConstraints = extension as X509BasicConstraintsExtension;
                if (basicConstraints != null)
                    return basicConstraints.CertificateAuthority;
            }
            return false;
        }

        /// <summary>
        /// Key usage check: DigitalSignature or NonRepudiation. A certificate with no key
        /// usage extension is accepted.
        /// </summary>
        private static bool CanSign(X509Certificate2 certificate)
        {
            foreach (X509Extension extension in certificate.Extensions)
            {
                X509KeyUsageExtension keyUsage = extension as X509KeyUsageExtension;
                if (keyUsage != null)
                    return (keyUsage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            }
            return true;
        }

        private static X509Certificate2 FindByThumbprint(X509Certificate2Collection certificates, string thumbprint)
        {
            if (String.IsNullOrEmpty(thumbprint))
                return null;
            foreach (X509Certificate2 certificate in certificates)
            {
                if (String.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                    return certificate;
            }
            return null;
        }

        private static X509Certificate2 Pick(X509Certificate2Collection candidates, Form owner)
        {
            X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(
                candidates,
                "LanvoNo Sign Agent - Digital Signature",
                "Select the certificate to sign the document with.",
                X509SelectionFlag.SingleSelection,
                owner.Handle);
            // Cancelling the picker returns an empty collection, which becomes a 400.
            if (selected.Count == 0)
                throw new AgentException(400, "No certificate selected.");
            return selected[0];
        }

        private static Dictionary<string, object> Describe(X509Certificate2 certificate)
        {
            Dictionary<string, object> description = new Dictionary<string, object>();
            description["thumbprint"] = certificate.Thumbprint;
            description["subject"] = certificate.GetNameInfo(X509NameType.SimpleName, false);
            description["issuer"] = certificate.GetNameInfo(X509NameType.SimpleName, true);
            // Expressed in UTC with a literal Z, for example 2027-03-01T18:29:59Z.
            description["validTo"] = certificate.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            description["cert"] = Convert.ToBase64String(certificate.RawData);
            description["chain"] = BuildChain(certificate);
            return description;
        }

        /// <summary>
        /// Issuer certificates above the signer, as far as the chain can be built on this
        /// machine. Building the chain may query the network for missing parents.
        /// </summary>
        private static List<string> BuildChain(X509Certificate2 certificate)
        {
            List<string> certificates = new List<string>();
            X509Chain chain = new X509Chain();
            // Revocation is not checked and all verification errors are ignored, so an incomplete
            // or untrusted chain still yields what could be built.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            // The result of Build is ignored; element 0 is the signer itself, so the loop starts
            // at 1.
            chain.Build(certificate);
            for (int i = 1; i < chain.ChainElements.Count; i++)
            {
                certificates.Add(Convert.ToBase64String(chain.ChainElements[i].Certificate.RawData));
            }
            chain.Reset();
            return certificates;
        }

        private static byte[] DecodeHash(string hashB64)
        {
            byte[] hash;
            try
            {
                hash = Convert.FromBase64String(hashB64);
            }
            catch (FormatException)
            {
                throw new AgentException(400, "hash must be base64");
            }
            // Exactly 32 bytes; a digest of another length is refused.
            if (hash.Length != Sha256Length)
                throw new AgentException(400, "hash must be a SHA-256 digest");
            return hash;
        }

        /// <summary>
        /// RSASSA-PKCS1-v1_5 over the provided SHA-256 digest. Called from the UI thread so
        /// the smart card provider can raise its PIN prompt as a dialog of this process.
        ///
        /// CNG keys get the owner window as parent for their prompts. When signing fails on
        /// a CryptoAPI key held by one of the older Microsoft software providers, the same
        /// key is reopened on the Microsoft RSA/AES provider and signing is retried.
        /// </summary>
        private static byte[] SignWithKey(X509Certificate2 certificate, byte[] hash, Form owner)
        {
            RSA rsa = null;
            try
            {
                rsa = certificate.GetRSAPrivateKey();
                if (rsa == null)
                {
                    throw new AgentException(400, "The selected certificate cannot be used for signing. Choose another certificate.");
                }
                RSACng cng = rsa as RSACng;
                if (cng != null)
                {
                    // Parent window for the provider's PIN prompt.
                    cng.Key.ParentWindowHandle = owner.Handle;
                }
                return SignWithFallback(rsa, hash);
            }
            catch (CryptographicException original)
            {
                // Logged as unsigned hex, for example 0x8010006B, before mapping to a friendly
                // message.
                AgentLog.Write(String.Format(CultureInfo.InvariantCulture, "Token error 0x{0:X8}: {1}", (uint)original.HResult, original.Message.Trim()));
                throw new AgentException(400, DescribeCryptoError(original));
            }
            finally
            {
                // Disposing releases the key handle on every path.
                if (rsa != null)
                    rsa.Dispose();
            }
        }

        private static byte[] SignWithFallback(RSA rsa, byte[] hash)
        {
            try
            {
                return rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                RSACryptoServiceProvider legacy = rsa as RSACryptoServiceProvider;
                // Errors from other keys, including tokens and CNG keys, are rethrown unchanged to
                // SignWithKey.
                if (legacy == null || !IsMicrosoftSoftwareProvider(legacy.CspKeyContainerInfo.ProviderName))
                    throw;
                // Only keys on the older Microsoft software providers are retried.
                using (RSACryptoServiceProvider retried = ReopenWithAesProvider(legacy.CspKeyContainerInfo))
                {
                    return retried.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
        }

        private static bool IsMicrosoftSoftwareProvider(string providerName)
        {
            return providerName == "Microsoft Base Cryptographic Provider v1.0"
                || providerName == "Microsoft Enhanced Cryptographic Provider v1.0"
                || providerName == "Microsoft Strong Cryptographic Provider";
        }

        /// <summary>
        /// Rebind the key to the CAPI RSA/AES provider using the original container, key
        /// number and machine-key placement, so the same private key object is opened from a
        /// provider that behaves.
        /// </summary>
        private static RSACryptoServiceProvider ReopenWithAesProvider(CspKeyContainerInfo info)
        {
            CspParameters csp = new CspParameters(ProvRsaAes, MicrosoftAesProvider, info.KeyContainerName);
            csp.KeyNumber = (int)info.KeyNumber;
            // UseExistingKey makes the constructor fail instead of creating a new empty key if the
            // container is not found.
            csp.Flags = CspProviderFlags.UseExistingKey;
            if (info.MachineKeyStore)
                csp.Flags |= CspProviderFlags.UseMachineKeyStore;
            return new RSACryptoServiceProvider(csp);
        }

        /// <summary>
        /// Maps the common smart card and PKI middleware failures to actionable messages. The
        /// raw HRESULT is kept as a fallback suffix for support.
        /// </summary>
        private static string DescribeCryptoError(CryptographicException e)
        {
            switch ((uint)e.HResult)
            {
                case 0x800704C7: // ERROR_CANCELLED
                case 0x80100002: // SCARD_E_CANCELLED
                case 0x8010006E: // SCARD_W_CANCELLED_BY_USER
                    return "Signing cancelled.";
                case 0x8010006B: // SCARD_W_WRONG_CHV
                    return "Incorrect PIN. The token locks after a few wrong attempts.";
                case 0x8010006C: // SCARD_W_CHV_BLOCKED
                    return "The token PIN is blocked. Unlock it with the token vendor's tool.";
                case 0x8009000D: // NTE_NO_KEY
                case 0x80090014: // NTE_BAD_PROV_TYPE
                case 0x80090016: // NTE_BAD_KEYSET
                case 0x80090019: // NTE_KEYSET_NOT_DEF
                case 0x80090030: // NTE_DEVICE_NOT_READY
                case 0x8010000C: // SCARD_E_NO_SMARTCARD
                case 0x80100017: // SCARD_E_READER_UNAVAILABLE
                case 0x8010002E: // SCARD_E_NO_READERS_AVAILABLE
                case 0x80100066: // SCARD_W_UNRESPONSIVE_CARD
                case 0x80100069: // SCARD_W_REMOVED_CARD
                    return "USB token not connected. Plug in your digital signature token, wait a few seconds and try again.";
                case 0x8010001D: // SCARD_E_NO_SERVICE
                    return "The Windows Smart Card service is not running. Restart the computer and try again.";
                case 0x8009001D: // NTE_PROVIDER_DLL_FAIL
                    return "The USB token driver is not installed or not working. Reinstall the token driver and try again.";
                case 0x80090008: // NTE_BAD_ALGID
                case 0x80090029: // NTE_NOT_SUPPORTED
                    return "The token driver does not support SHA-256 signatures. Update the token driver.";
                default:
                    // Unknown codes keep the HRESULT in the text so support can match it with the
                    // log.
                    return "Could not sign with the USB token. Make sure it is plugged in and its driver is installed, then try again. (code 0x"
                        + ((uint)e.HResult).ToString("X8", CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
