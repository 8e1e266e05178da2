using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CafeControl.Admin;

/// <summary>
/// .NET Framework has no RSA.ImportFromPem; BouncyCastle reads the PEM public key instead.
/// </summary>
internal static class RsaPemExtensions
{
    extension(RSA rsa)
    {
        public void ImportFromPem(string pem)
        {
            var key = (RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
        }
    }
}
