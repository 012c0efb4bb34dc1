/*
 * Wraps a CMS signature blob. The constructor decodes the bytes as SignedCms and copies every
 * embedded certificate into a list, which ToString reports by issuer and Dispose releases. Bytes
 * that are not valid CMS make the constructor throw.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace selroRa.Core
{
    public class BlobWrapper : BaseBlob, IDisposable
    {
        private readonly SignedCms signedCms;

        public IEnumerable<X509Certificate2> Certificates { get; private set; }

        public BlobWrapper(int offset, int length, byte[] blobData) : base(offset, length, blobData)
        {
            signedCms = new SignedCms();
            signedCms.Decode(blobData);

            var certificateList = new List<X509Certificate2>();
            var certEnum = signedCms.Certificates.GetEnumerator();

            while (certEnum.MoveNext())
            {
                var cert = certEnum.Current;
                certificateList.Add(cert);
            }

            Certificates = certificateList;
        }

        public override CodeSignatureMagic Magic
        {
            get
            {
                return CodeSignatureMagic.CSMAGIC_BLOBWRAPPER;
            }
        }

        /// <summary>
        /// Reads always give 0x10000; an assigned value is stored in the base property, which this
        /// getter does not consult.
        /// </summary>
        public override int IndexType
        {
            get
            {
                return 0x10000;
            }

            set
            {
                base.IndexType = value;
            }
        }

        /// <summary>
        /// One issuer name per line, in the order SignedCms lists the certificates.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            foreach (var certificate in this.Certificates)
            {
                sb.AppendLine(certificate.Issuer);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets Certificates to null afterwards, so a repeated call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.Certificates != null)
            {
                foreach (var cert in this.Certificates)
                {
                    cert?.Dispose();
                }

                this.Certificates = null;
            }
        }
    }
}
