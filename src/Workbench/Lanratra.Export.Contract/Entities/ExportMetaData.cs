/*
 * Export metadata: format version, name of the video file, and its checksum bytes.
 */
namespace Lanratra.Export.Contract.Entities
{
    public class ExportMetaData
    {
        public int Version { get; set; }

        public string VideoFileName { get; set; }

        public byte[] VideoIntegrityChecksum { get; set; }
    }
}
