/*
 * Outcome of opening an export: Status starts as Unchecked until set, and the tests read the
 * extracted video from TempAviFilePath.
 */
using Lanratra.Export.Contract.Entities;
using System;

namespace Lanratra.Export.ValidationTool.Services
{
    public class VideoIntegrityCheckResult
    {
        public VideoIntegrityCheckResultStatus Status { get; set; } = VideoIntegrityCheckResultStatus.Unchecked;

        public TimeSpan Duration { get; set; }

        public ExportMetaData ExportMetaData { get; set; }

        public string TempAviFilePath { get; set; }
    }
}
