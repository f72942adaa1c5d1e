/*
 * Reads and checks export.metadata in an extracted export folder. IsExportMetaDataAvailable tests
 * whether the file exists, and IntegrityIsValid verifies it against export.metadata.sign through
 * ISignatureService. Get deserializes the JSON and rejects versions other than 1, but it does not
 * check the signature, so integrity is a separate call.
 */
using Lanratra.Export.Contract.Entities;
using Lanratra.Export.Contract.Exceptions;
using System;
using System.IO.Abstractions;
using System.Text.Json;

namespace Lanratra.Export.ValidationTool.Services
{
    public class ExportMetaDataHandler
    {
        private const int SupportedVersion = 1;
        private readonly ISignatureService signatureService;
        private readonly IFileSystem fileSystem;
        private readonly string metaDataFilePath;
        private readonly string metaDataSignFilePath;

        public ExportMetaDataHandler(ISignatureService signatureService, IFileSystem fileSystem, string folder)
        {
            this.signatureService = signatureService ?? throw new ArgumentNullException(nameof(signatureService));
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            // A null or empty folder throws ArgumentNullException. Paths are built with the
            // injected file system's Path, so a substitute file system works.
            this.metaDataFilePath = !String.IsNullOrEmpty(folder) ? fileSystem.Path.Combine(folder, "export.metadata") : throw new ArgumentNullException(nameof(folder));
            this.metaDataSignFilePath = metaDataFilePath + ".sign";
        }

        public bool IsExportMetaDataAvailable()
        {
            return fileSystem.File.Exists(metaDataFilePath);
        }

        public bool IntegrityIsValid()
        {
            // A missing sign file returns false instead of letting the signature service fail
            // while reading it.
            return fileSystem.File.Exists(metaDataSignFilePath) && signatureService.VerifySignature(metaDataFilePath, metaDataSignFilePath);
        }

        public ExportMetaData Get()
        {
            var exportMetaData = JsonSerializer.Deserialize<ExportMetaData>(fileSystem.File.ReadAllText(metaDataFilePath));

            // Only version 1 passes; the tests expect version 2 to end as VersionNotSupported.
            if (exportMetaData.Version != SupportedVersion)
            {
                throw new ExportMetaDataIncompatibleException($"ExportMetaData version {exportMetaData.Version} is not supported!");
            }

            return exportMetaData;
        }
    }
}
