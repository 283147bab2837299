// The classes of Mono.Security.Protocol.Tls that xsp4.exe names (Mono.Security 2.x-4.x had them; the
// Mono.Security 4.0 of Mono 6.8 does not), with the members xsp4 calls. xsp4 uses them only when
// started with --https; this launcher serves plain HTTP, so the TLS stream itself is not available.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mono.Security.Protocol.Tls
{
    [Flags]
    public enum SecurityProtocolType
    {
        Default = unchecked((int)0xC0000000),
        Ssl2 = 0x0C,
        Ssl3 = 0x30,
        Tls = 0xC0,
        Tls11 = 0x300,
        Tls12 = 0xC00,
    }

    public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);

    public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);

    public abstract class SslStreamBase : Stream
    {
        public int CipherStrength => throw new NotSupportedException();

        public int KeyExchangeStrength => throw new NotSupportedException();
    }

    public class SslServerStream : SslStreamBase
    {
        public SslServerStream(Stream stream, X509Certificate serverCertificate, bool clientCertificateRequired, bool ownsStream)
        {
            throw new NotSupportedException("xsp4 --https: Mono.Security's TLS stream is not available on this Mono.");
        }

        public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }

        public CertificateValidationCallback ClientCertValidationDelegate { get; set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
