// Stand-in for Rebex.Security.Certificates / Rebex.Security.Cryptography.Pkcs (Rebex library): wraps .NET X509 certificates and X509Chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    [Flags] public enum IntendedUsage { KeyEncipherment = 0x20, DigitalSignature = 0x80 }
    [Flags] public enum KeySetOptions { Exportable = 4, MachineKeySet = 2, PersistKeySet = 16 }
    [Flags] public enum ValidationOptions { None = 0 }
    [Flags] public enum ValidationStatus { TimeNotValid = 1, Revoked = 2, RootNotTrusted = 4, IncompleteChain = 8, Malformed = 16, CnNotMatch = 32, UnknownError = 64 }

    public class Certificate
    {
        public Certificate(X509Certificate2 oCert) { Cert = oCert; }
        public Certificate(byte[] abData) { Cert = new X509Certificate2(abData); }
        internal X509Certificate2 Cert { get; }
        public static Certificate LoadPfx(byte[] abData, string sPassword, KeySetOptions lOptions) => new Certificate(new X509Certificate2(abData, sPassword, (X509KeyStorageFlags)(int)lOptions));
        /// <summary>Schlüsselverwendung; ohne KeyUsage-Erweiterung ist jede Verwendung erlaubt.</summary>
        public IntendedUsage GetIntendedUsage()
        {
            var oExt = Cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            return oExt == null ? IntendedUsage.DigitalSignature | IntendedUsage.KeyEncipherment : (IntendedUsage)((int)oExt.KeyUsages & 0xA0);
        }
        public byte[] GetRawCertData() => Cert.RawData;
    }

    public class ValidationResult
    {
        internal ValidationResult(ValidationStatus lStatus) { Status = lStatus; }
        public ValidationStatus Status { get; }
        public bool Valid => Status == 0;
    }

    public class CertificateChain : List<Certificate>
    {
        /// <summary>Prüft die Kette (erstes Zertifikat = Server) und den Servernamen.</summary>
        public ValidationResult Validate(string sServerName, ValidationOptions lOptions)
        {
            if (Count == 0) return new ValidationResult(ValidationStatus.Malformed);
            var oChain = new X509Chain();
            // Revocation is never checked and lOptions is ignored, whereas Rebex validation checks
            // revocation unless an option tells it to skip that check.
            oChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            foreach (var o in this.Skip(1)) oChain.ChainPolicy.ExtraStore.Add(o.Cert);
            ValidationStatus l = 0;
            if (!oChain.Build(this[0].Cert))
                foreach (var s in oChain.ChainStatus)
                    switch (s.Status)
                    {
                        case X509ChainStatusFlags.NotTimeValid: l |= ValidationStatus.TimeNotValid; break;
                        case X509ChainStatusFlags.Revoked: l |= ValidationStatus.Revoked; break;
                        case X509ChainStatusFlags.UntrustedRoot: l |= ValidationStatus.RootNotTrusted; break;
                        case X509ChainStatusFlags.PartialChain: l |= ValidationStatus.IncompleteChain; break;
                        case X509ChainStatusFlags.NotSignatureValid: l |= ValidationStatus.Malformed; break;
                        default: if (s.Status != X509ChainStatusFlags.NoError) l |= ValidationStatus.UnknownError; break;
                    }
            string sName = this[0].Cert.GetNameInfo(X509NameType.DnsName, false) ?? "";
            bool bMatch = string.Equals(sName, sServerName, StringComparison.OrdinalIgnoreCase)
                || sName.StartsWith("*.") && sServerName != null && sServerName.EndsWith(sName.Substring(1), StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(sServerName) && !bMatch) l |= ValidationStatus.CnNotMatch;
            return new ValidationResult(l);
        }
    }
}

namespace Rebex.Security.Cryptography.Pkcs
{
    using Rebex.Security.Certificates;

    /// <summary>Liefert die Zertifikate (mit privatem Schlüssel) zum Entschlüsseln.</summary>
    public class CertificateFinder
    {
        private readonly Func<IEnumerable<X509Certificate2>> moSource;
        private CertificateFinder(Func<IEnumerable<X509Certificate2>> oSource) { moSource = oSource; }
        public static CertificateFinder CreateFinder(CertificateChain[] aoChains) => new CertificateFinder(() => aoChains.SelectMany(c => c).Select(c => c.Cert).ToList());
        /// <summary>Sucht im Zertifikatsspeicher "Eigene Zertifikate" des Benutzers.</summary>
        public static CertificateFinder Default { get; } = new CertificateFinder(() =>
        {
            var oStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            oStore.Open(OpenFlags.ReadOnly);
            try { return oStore.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList(); } finally { oStore.Close(); }
        });
        internal IEnumerable<X509Certificate2> Certificates => moSource();
    }
}
