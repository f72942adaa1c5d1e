/*
 * Exception for a missing export file; it carries only a message and no other state.
 */
using System;

namespace Lanratra.Export.Contract.Exceptions
{
    public class ExportFileNotFoundException : Exception
    {
        public ExportFileNotFoundException(string message)
            : base(message)
        {
        }
    }
}
