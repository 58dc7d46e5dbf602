/*
 * An exception type for unsupported SHA1 encryption, with empty, message, and
 * message-plus-inner-exception constructors that pass their arguments to Exception.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }
        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }

    }
}
