/*
 * Console entry point that takes an export path and a public key PEM path and reads a password. It
 * runs VideoIntegrityHandler.OpenVideoAsync, prints the status, duration and extracted AVI path,
 * and disposes the handler after Enter is pressed.
 */
using Lanratra.Export.ValidationTool.Services;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Security;
using System.Threading.Tasks;

namespace Lanratra.Export.ValidationTool
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Workbench <export-file> <public-key.pem>");
                return 1;
            }

            Console.WriteLine("Password:");
            var password = new SecureString();
            // Typed characters are echoed. At end of input ReadLine returns null, which gives an
            // empty password.
            foreach (var character in Console.ReadLine() ?? String.Empty)
            {
                password.AppendChar(character);
            }

            using (var videoIntegrityHandler = new VideoIntegrityHandler(new FileSystem(), new SignatureService(File.ReadAllText(args[1])), args[0], password))
            {
                var result = await videoIntegrityHandler.OpenVideoAsync().ConfigureAwait(false);

                Console.WriteLine($"Status: {result.Status}");
                Console.WriteLine($"Duration: {result.Duration}");
                if (!String.IsNullOrEmpty(result.TempAviFilePath))
                {
                    Console.WriteLine($"TempAviFilePath: {result.TempAviFilePath}");
                }

                // The handler stays alive until Enter is pressed, so the extracted AVI stays on
                // disk for inspection; disposing the handler removes it.
                Console.WriteLine("Press Enter to remove the extracted files.");
                Console.ReadLine();

                // Exit code is 0 only for IntegrityValid; any other status returns 1, as does a
                // wrong argument count.
                return result.Status == VideoIntegrityCheckResultStatus.IntegrityValid ? 0 : 1;
            }
        }
    }
}
