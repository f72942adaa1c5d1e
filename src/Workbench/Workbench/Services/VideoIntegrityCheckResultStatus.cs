/*
 * Outcomes that a video integrity check can report.
 */
namespace Lanratra.Export.ValidationTool.Services
{
    public enum VideoIntegrityCheckResultStatus
    {
        IntegrityValid,
        DiskFailure,
        VersionNotSupported,
        IntegrityBroken,
        Unchecked
    }
}
