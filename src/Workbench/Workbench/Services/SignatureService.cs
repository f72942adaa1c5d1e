/*
 * Verifies RSA signatures over whole files against one public key PEM, using SHA-256 and PKCS#1
 * v1.5 padding. The signature can come from a file or be passed as bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Lanratra.Export.ValidationTool.Services
{
    public class SignatureService : ISignatureService
    {
        private readonly string publicKeyPem;

        public SignatureService(string publicKeyPem)
        {
            this.publicKeyPem = !String.IsNullOrEmpty(publicKeyPem) ? publicKeyPem : throw new ArgumentNullException(nameof(publicKeyPem));
        }

        public bool VerifySignature(string fileToVerifyPath, string signFilePath)
        {
            return VerifySignature(fileToVerifyPath, File.ReadAllBytes(signFilePath));
        }

        public bool VerifySignature(string fileToVerifyPath, byte[] signature)
        {
            using (var rsa = RSA.Create())
            {
                // The PEM is parsed on every call, so a malformed key only shows up at
                // verification; the constructor rejects just null or empty text.
                rsa.ImportFromPem(publicKeyPem);
                return rsa.VerifyData(File.ReadAllBytes(fileToVerifyPath), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
