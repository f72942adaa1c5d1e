/*
 * Extracts a password-protected export archive into a new temporary folder and checks the
 * extracted video's signature. Every step writes its outcome to one shared result object. The
 * archive password is first tried as a SHA-512 hash of the user's password and, if that extraction
 * throws, as an MD5 hash. When the extraction holds export metadata, the metadata is checked first
 * and supplies the video name and checksum; otherwise the folder must hold exactly one .avi and
 * one .sign file. Failures become statuses rather than exceptions, and Dispose or CleanupTempFiles
 * removes the folder afterwards.
 */
using Lanratra.Export.Contract.Entities;
using Lanratra.Export.Contract.Exceptions;
using Lanratra.Export.Contract.Extensions;
using SharpCompress.Archives;
using SharpCompress.Readers;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace Lanratra.Export.ValidationTool.Services
{
    public class VideoIntegrityHandler : IDisposable
    {
        private readonly IFileSystem fileSystem;
        private readonly ISignatureService signatureService;
        private readonly string protectedVideoFilePath;
        private readonly SecureString password;
        /// <summary>
        /// Shared by all steps; OpenVideoAsync returns this same instance on every call,
        /// overwriting its fields.
        /// </summary>
        private readonly VideoIntegrityCheckResult videoIntegrityCheckResult;
        /// <summary>
        /// Null until CreateTempFolder runs; CleanupTempFiles treats null as nothing to delete.
        /// </summary>
        private string tempFolder;

        public VideoIntegrityHandler(IFileSystem fileSystem, ISignatureService signatureService, string protectedVideoFilePath, SecureString password)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.signatureService = signatureService ?? throw new ArgumentNullException(nameof(signatureService));
            // An empty path is rejected with ArgumentNullException, the same as null.
            this.protectedVideoFilePath = !String.IsNullOrEmpty(protectedVideoFilePath) ? protectedVideoFilePath : throw new ArgumentNullException(nameof(protectedVideoFilePath));
            this.password = password ?? throw new ArgumentNullException(nameof(password));
            videoIntegrityCheckResult = new VideoIntegrityCheckResult();
        }

        public async Task<VideoIntegrityCheckResult> OpenVideoAsync()
        {
            // Started before any work, so Duration, which is set in the finally block, covers
            // extraction and verification on every path, including failures.
            var sw = new Stopwatch();

            sw.Start();

            try
            {
                CreateTempFolder();

                // The archive password is a hash of the plain-text password, not the password
                // itself.
                var shaHashedPw = CryptUtils.CreateSha512AsString(password.ToUnsecureString());
                try
                {
                    await Task.Run(() => Unzip(protectedVideoFilePath, tempFolder, shaHashedPw)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    var md5HashedPw = CryptUtils.Md5(password.ToUnsecureString());
                    await Task.Run(() => Unzip(protectedVideoFilePath, tempFolder, md5HashedPw)).ConfigureAwait(false);
                }

                var exportMetaDataHandler = new ExportMetaDataHandler(signatureService, fileSystem, tempFolder);

                if (exportMetaDataHandler.IsExportMetaDataAvailable())
                {
                    await HandleExportWithMetaDataAsync(exportMetaDataHandler).ConfigureAwait(false);
                }
                else
                {
                    await HandleExportWithoutMetaDataAsync(password, protectedVideoFilePath).ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
                // Exceptions derived from IOException, such as FileNotFoundException, also land
                // here instead of in the general handler.
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.DiskFailure;
            }
            catch (ExportMetaDataIncompatibleException)
            {
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.VersionNotSupported;
            }
            catch (Exception)
            {
                // Every other failure, including both extraction attempts failing, is reported as
                // broken integrity.
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityBroken;
            }
            finally
            {
                videoIntegrityCheckResult.Duration = sw.Elapsed;
            }

            return videoIntegrityCheckResult;
        }

        /// <summary>
        /// Returns true when there was nothing to delete or the deletion succeeded; returns false
        /// only if deleting the folder threw.
        /// </summary>
        public bool CleanupTempFiles()
        {
            if (!String.IsNullOrEmpty(tempFolder))
            {
                try
                {
                    if (fileSystem.Directory.Exists(tempFolder))
                    {
                        fileSystem.Directory.Delete(tempFolder, recursive: true);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        public void Dispose()
        {
            // The success flag is ignored, so a failed deletion goes unreported here.
            CleanupTempFiles();
        }

        private void CreateTempFolder()
        {
            // A GUID name gives each call its own folder under the system temp path; the path is
            // built with System.IO while creation goes through the injected file system.
            tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            fileSystem.Directory.CreateDirectory(tempFolder);
        }

        private async Task HandleExportWithoutMetaDataAsync(SecureString password, string filePath)
        {
            // A false result means the files were found but the signature did not match; wrong
            // file counts throw instead and skip the retry.
            if (await Task.Run(() => VerifySignature()).ConfigureAwait(false))
            {
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityValid;
            }
            else
            {
                // Re-extracts with the MD5-hashed password into the same folder and verifies once
                // more; a second mismatch is final.
                var md5HashedPw = CryptUtils.Md5(password.ToUnsecureString());
                await Task.Run(() => Unzip(filePath, tempFolder, md5HashedPw)).ConfigureAwait(false);

                if (await Task.Run(() => VerifySignature()).ConfigureAwait(false))
                {
                    videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityValid;
                }
                else
                {
                    videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityBroken;
                }
            }
        }

        private async Task HandleExportWithMetaDataAsync(ExportMetaDataHandler exportMetaDataHandler)
        {
            // If the metadata's own integrity check fails, the video is not checked and
            // ExportMetaData stays unset on the result.
            if (exportMetaDataHandler.IntegrityIsValid())
            {
                await CheckIntegrityAsync(exportMetaDataHandler).ConfigureAwait(false);
            }
            else
            {
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityBroken;
            }
        }

        private async Task CheckIntegrityAsync(ExportMetaDataHandler exportMetaDataHandler)
        {
            var exportMetaData = exportMetaDataHandler.Get();
            // Stored before verifying so the caller sees the metadata even when verification fails
            // or throws.
            videoIntegrityCheckResult.ExportMetaData = exportMetaData;

            if (await Task.Run(() => VerifySignature(exportMetaData)).ConfigureAwait(false))
            {
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityValid;
            }
            else
            {
                videoIntegrityCheckResult.Status = VideoIntegrityCheckResultStatus.IntegrityBroken;
            }
        }

        private bool VerifySignature()
        {
            var files = fileSystem.Directory.GetFiles(tempFolder);

            // Exactly one file per extension is required; the comparison is case-sensitive, so a
            // file ending in .AVI is not counted.
            if(files.Count(f => Path.GetExtension(f).Equals(".avi")) != 1)
            {
                throw new ExportFileNotFoundException("Bad number of avi files found!");
            }

            if(files.Count(f => Path.GetExtension(f).Equals(".sign")) != 1)
            {
                throw new ExportFileNotFoundException("Bad number of sign files found!");
            }

            // The path is recorded on the result before verifying, so it is set even when the
            // signature does not match.
            videoIntegrityCheckResult.TempAviFilePath = files.First(f => Path.GetExtension(f).Equals(".avi"));
            var signFilePath = files.First(f => Path.GetExtension(f).Equals(".sign"));

            return signatureService.VerifySignature(videoIntegrityCheckResult.TempAviFilePath, signFilePath);
        }

        private bool VerifySignature(ExportMetaData exportMetaData)
        {
            var files = fileSystem.Directory.GetFiles(tempFolder);

            // Names are matched exactly and case-sensitively; this method only requires the
            // signature file to exist and checks the video against the checksum the metadata
            // carries.
            if (!files.Any(f => Path.GetFileName(f).Equals("export.metadata.sign")))
            {
                throw new ExportFileNotFoundException("Signature file of ExportMetaData not found!");
            }
            else if (!files.Any(f => Path.GetFileName(f).Equals(exportMetaData.VideoFileName)))
            {
                throw new ExportFileNotFoundException($"AVI file '{exportMetaData.VideoFileName}' not found!");
            }

            videoIntegrityCheckResult.TempAviFilePath = files.First(f => Path.GetFileName(f).Equals(exportMetaData.VideoFileName));

            return signatureService.VerifySignature(videoIntegrityCheckResult.TempAviFilePath, exportMetaData.VideoIntegrityChecksum);
        }

        private void Unzip(string archiveFilePath, string destinationFolderPath, string hashedPw)
        {            
            var readerOptions = new ReaderOptions
            {
                Password = hashedPw
            };
            // ArchiveFactory detects the archive format from the file; disposing the archive
            // releases the file once every entry is written.
            using (var archive = ArchiveFactory.Open(archiveFilePath, readerOptions))
            {
                archive.ExtractAllEntries().WriteAllToDirectory(destinationFolderPath);
            }            
        }
    }
}
