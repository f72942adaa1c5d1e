/*
 * Builds encrypted zip exports in a temporary folder for each test, signs their content with a
 * freshly generated RSA key, and runs VideoIntegrityHandler on each one to check the reported
 * status. Two layouts are built: one has signed JSON metadata whose checksum is the video's
 * signature, and an older one has only the video and a clip.sign signature. Each handler created
 * through CheckAsync is kept and is disposed along with the test class, which also deletes the
 * folder and the key.
 */
using ICSharpCode.SharpZipLib.Zip;
using Lanratra.Export.Contract.Entities;
using Lanratra.Export.ValidationTool.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Lanratra.Export.ValidationTool.Tests
{
    public class VideoIntegrityHandlerTests : IDisposable
    {
        private const string Password = "secret";
        private static readonly byte[] Video = Encoding.ASCII.GetBytes("RIFF sample video");
        /// <summary>
        /// The handler is given the plain password, but archives are encrypted with its lowercase
        /// hex SHA-512 or MD5 form, so these tests expect both forms to open.
        /// </summary>
        private static readonly string ShaPassword = Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(Password)));
        private static readonly string Md5Password = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(Password)));
        /// <summary>
        /// A new key for each test class instance; its public half goes to SignatureService as PEM,
        /// so that output from Sign verifies.
        /// </summary>
        private readonly RSA exporterKey = RSA.Create(2048);
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<VideoIntegrityHandler> handlers = new List<VideoIntegrityHandler>();

        public void Dispose()
        {
            // Disposing each handler removes its extracted files, as DisposeRemovesExtractedFiles
            // asserts.
            handlers.ForEach(handler => handler.Dispose());
            Directory.Delete(folder, recursive: true);
            exporterKey.Dispose();
        }

        [Fact]
        public async Task ExportWithMetaDataIsValid()
        {
            var result = await CheckAsync(WriteExport(ExportWithMetaData(1), ShaPassword));

            Assert.Equal(VideoIntegrityCheckResultStatus.IntegrityValid, result.Status);
            Assert.Equal("clip.avi", result.ExportMetaData.VideoFileName);
            Assert.Equal(Video, File.ReadAllBytes(result.TempAviFilePath));
        }

        [Fact]
        public async Task OlderExportWithoutMetaDataIsValid()
        {
            var result = await CheckAsync(WriteExport(OlderExport(), ShaPassword));

            Assert.Equal(VideoIntegrityCheckResultStatus.IntegrityValid, result.Status);
            Assert.Equal(Video, File.ReadAllBytes(result.TempAviFilePath));
        }

        [Fact]
        public async Task ExportOpensWithMd5PasswordAndReportsDuration()
        {
            var result = await CheckAsync(WriteExport(ExportWithMetaData(1), Md5Password));

            Assert.Equal(VideoIntegrityCheckResultStatus.IntegrityValid, result.Status);
            Assert.True(result.Duration > TimeSpan.Zero);
        }

        [Fact]
        public async Task DisposeRemovesExtractedFiles()
        {
            var result = await CheckAsync(WriteExport(OlderExport(), ShaPassword));

            // This is the only handler made in this test, and its temp AVI folder must disappear
            // on disposal.
            handlers[0].Dispose();

            Assert.False(Directory.Exists(Path.GetDirectoryName(result.TempAviFilePath)));
        }

        [Theory]
        [InlineData("changed video", VideoIntegrityCheckResultStatus.IntegrityBroken)]
        [InlineData("changed metadata", VideoIntegrityCheckResultStatus.IntegrityBroken)]
        [InlineData("version 2", VideoIntegrityCheckResultStatus.VersionNotSupported)]
        [InlineData("wrong password", VideoIntegrityCheckResultStatus.IntegrityBroken)]
        [InlineData("missing export file", VideoIntegrityCheckResultStatus.DiskFailure)]
        [InlineData("older export with changed video", VideoIntegrityCheckResultStatus.IntegrityBroken)]
        [InlineData("older export without sign", VideoIntegrityCheckResultStatus.IntegrityBroken)]
        public async Task FaultyExportIsReported(string fault, VideoIntegrityCheckResultStatus expectedStatus)
        {
            // This path is never written in the missing-file case, so the handler gets a path with
            // no file behind it and must report DiskFailure.
            var exportPath = Path.Combine(folder, "missing.zip");
            // Fault names starting with "older" use the layout without metadata; "version 2"
            // writes metadata with a version other than the supported 1.
            var entries = fault.StartsWith("older") ? OlderExport() : ExportWithMetaData(fault == "version 2" ? 2 : 1);
            switch (fault)
            {
                case "changed video":
                case "older export with changed video":
                    // The metadata checksum and clip.sign still sign the original bytes, so the
                    // changed video no longer matches.
                    entries["clip.avi"] = Encoding.ASCII.GetBytes("RIFF changed video");
                    break;
                case "changed metadata":
                    // Appending a space keeps the JSON readable but changes the signed bytes, so
                    // export.metadata.sign no longer verifies.
                    entries["export.metadata"] = [.. entries["export.metadata"], (byte)' '];
                    break;
                case "older export without sign":
                    entries.Remove("clip.sign");
                    break;
            }

            if (fault != "missing export file")
            {
                // A wrong archive password is expected to show up as IntegrityBroken, not as a
                // separate status.
                exportPath = WriteExport(entries, fault == "wrong password" ? "wrong" : ShaPassword);
            }

            var result = await CheckAsync(exportPath);

            Assert.Equal(expectedStatus, result.Status);
        }

        private async Task<VideoIntegrityCheckResult> CheckAsync(string exportPath)
        {
            var signatureService = new SignatureService(exporterKey.ExportSubjectPublicKeyInfoPem());
            // NetworkCredential turns the plain password into a SecureString. The handler is
            // stored before the await, so Dispose releases it even if OpenVideoAsync throws.
            var handler = new VideoIntegrityHandler(new FileSystem(), signatureService, exportPath, new NetworkCredential(String.Empty, Password).SecurePassword);
            handlers.Add(handler);
            return await handler.OpenVideoAsync();
        }

        private byte[] Sign(byte[] data)
        {
            // Uses the same hash and padding as SignatureService.VerifySignature, so signatures
            // made here verify there.
            return exporterKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        private Dictionary<string, byte[]> ExportWithMetaData(int version)
        {
            // VideoIntegrityChecksum holds the RSA signature of the video bytes, and the metadata
            // signature covers the exact serialized UTF-8 bytes.
            var metaData = JsonSerializer.SerializeToUtf8Bytes(new ExportMetaData { Version = version, VideoFileName = "clip.avi", VideoIntegrityChecksum = Sign(Video) });
            return new Dictionary<string, byte[]> { ["export.metadata"] = metaData, ["export.metadata.sign"] = Sign(metaData), ["clip.avi"] = Video };
        }

        private Dictionary<string, byte[]> OlderExport()
        {
            return new Dictionary<string, byte[]> { ["clip.avi"] = Video, ["clip.sign"] = Sign(Video) };
        }

        private string WriteExport(Dictionary<string, byte[]> entries, string archivePassword)
        {
            // Each call writes the same export.zip; each test writes at most one archive.
            var exportPath = Path.Combine(folder, "export.zip");
            // Every entry is encrypted with archivePassword, and disposing the stream finishes the
            // archive before the path is returned.
            using (var zip = new ZipOutputStream(File.Create(exportPath)) { Password = archivePassword })
            {
                foreach (var entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key) { Size = entry.Value.Length });
                    zip.Write(entry.Value);
                }
            }

            return exportPath;
        }
    }
}
