/*
 * Thrown by ExportMetaDataHandler.Get when the metadata version differs from the one supported
 * version.
 */
using System;

namespace Lanratra.Export.Contract.Exceptions
{
    public class ExportMetaDataIncompatibleException : Exception
    {
        public ExportMetaDataIncompatibleException(string message)
            : base(message)
        {
        }
    }
}
