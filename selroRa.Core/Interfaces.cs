using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace selroRa.Core
{
    public interface IArchive
    {
        /// <summary>
        /// Each call unpacks into a temporary directory and returns the bundle found there.
        /// </summary>
        ApplicationBundle UnarchiveToTemporaryDirectory();
    }

    public interface IAppleCertificatesProvider
    {
        IEnumerable<X509Certificate2> GetRootCertificates(X509Certificate2 certificate);
    }

    /// <summary>
    /// Marks what can be signed.
    /// </summary>
    public interface ISignable
    {
    }
}
