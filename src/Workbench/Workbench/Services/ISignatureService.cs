/*
 * Checks a file against a signature given as a file path or bytes.
 */
namespace Lanratra.Export.ValidationTool.Services
{
    public interface ISignatureService
    {
        bool VerifySignature(string fileToVerifyPath, string signFilePath);
        bool VerifySignature(string fileToVerifyPath, byte[] signature);
    }
}
