using System;
using System.IO;
using System.Text;
using System.Web;
using LanlaTra.Assess;
using LanlaTra.Sensors;
using DalteNo.Logs;
using LanlaTra.Sensors.Model;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules.Csrf;

namespace LanlaTraNetFramework.WebModule.Filters
{
	/// <summary>
	/// Response filter that inserts the CSRF script into the written bytes just before the first
	/// body-tag match. In every other case the bytes pass through unchanged.
	/// </summary>
	public class CsrfFilter : Stream
	{
		private const string TAG = "CsrfFilter";

		private Stream _wrappedStream;

		/// <summary>
		/// The context for the request. Used to check whether we should still analyze the request.
		/// </summary>
		private readonly RequestContext _requestContext;

		/// <summary>
		/// The status code for the response. Used to check where or not we should analyze the request.
		/// </summary>
		private readonly int _statusCode;

		/// <summary>
		/// The response's content type. Used to determine whether or not we should analyze the request.
		/// </summary>
		private readonly string _contentType;

		/// <summary>
		/// The response's encoding, taken from the content type.
		/// </summary>
		private readonly Encoding _responseEncoding;

		private readonly CsrfHelper _csrfHelper;

		private readonly IAssessContext _assessContext;
		
		private bool _disposed;

		public override bool CanRead => _wrappedStream.CanRead;

		public override bool CanSeek => _wrappedStream.CanSeek;

		public override bool CanWrite => _wrappedStream.CanWrite;

		public override long Length => _wrappedStream.Length;

		public override long Position
		{
			get => _wrappedStream.Position;
			set => _wrappedStream.Position = value;
		}

		public CsrfFilter(Stream currentFilter, RequestContext requestContext, HttpResponse httpResponse, CsrfHelper csrfHelper, IAssessContext assessContext)
		{
			_wrappedStream = currentFilter;
			_requestContext = requestContext;
			// Status and content type are captured when the filter is built; later changes to the
			// response are not seen.
			_statusCode = httpResponse.StatusCode;
			_contentType = httpResponse.ContentType;
			_csrfHelper = csrfHelper;
			_assessContext = assessContext;
			try
			{
				// On failure the encoding stays null, and Write then passes everything through
				// without injecting.
				_responseEncoding = RequestContextExtensions.GetEncodingFromContentType(_contentType);
			}
			catch (Exception ex)
			{
				Logging.LogVerbose(() => $"{TAG} - Error getting encoding from the response's content type: {ex}");
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			var shouldInject = ShouldInject();
			if (!shouldInject)
			{
				_wrappedStream.Write(buffer, offset, count);
				return;
			}

			if (!CsrfHelper.ShouldInjectCsrfScript(_requestContext, _statusCode, _contentType) || _responseEncoding == null)
			{
				_wrappedStream.Write(buffer, offset, count);
				return;
			}

			var bodyTagBytesForEncoding = _csrfHelper.GetBodyTagBytes(_responseEncoding);
			if (bodyTagBytesForEncoding == null)
			{
				_wrappedStream.Write(buffer, offset, count);
				return;
			}

			// Several byte forms of the body tag may exist for one encoding; the first one found
			// in this buffer wins. A tag split across two Write calls is not found.
			var segment = buffer;
			if (offset != 0 || count != buffer.Length)
			{
				segment = new byte[count];
				Buffer.BlockCopy(buffer, offset, segment, 0, count);
			}
			foreach (var bodyTagBytes in bodyTagBytesForEncoding)
			{
				var index = ByteArrayUtil.Locate(segment, bodyTagBytes);
				if (index == -1)
				{
					continue;
				}

				var script = _csrfHelper.GetCsrfScript(_responseEncoding, _requestContext.CsrfContext.SessionToken);
				if (script == null)
				{
					continue;
				}

				// Once the script is inserted, the buffer has been written in full and must not be
				// written again.
				InsertTextSegments(_wrappedStream, index, segment, script);
				return;
			}
			_wrappedStream.Write(buffer, offset, count);
		}

		private bool ShouldInject()
		{
			var frameworkIsSupported = CsrfHelper.IsFrameworkSupported(_requestContext);
			if (!frameworkIsSupported)
			{
				return false;
			}
			if (string.IsNullOrEmpty(_requestContext.CsrfContext.SessionToken))
			{
				return false;
			}
			return true;
		}
		private static void InsertTextSegments(Stream baseStream, int index, byte[] bytes, byte[] csrfScript)
		{
			// Write passes only the bytes of the current call, so the whole array is written from
			// index 0. For example, index 10 on a 50-byte buffer writes bytes 0–9, then the
			// script, then bytes 10–49.
			baseStream.Write(bytes, 0, index);
			baseStream.Write(csrfScript, 0, csrfScript.Length);
			baseStream.Write(bytes, index, bytes.Length - index);
		}

		public override void Close()
		{
			// The wrapped stream is closed inside the assess scope.
			using (new ScopeHelper(_assessContext))
			{
                _wrappedStream?.Close();
            }
			
		}

		public override void Flush()
		{
			_wrappedStream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _wrappedStream.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _wrappedStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_wrappedStream.SetLength(value);
		}

		protected override void Dispose(bool disposing)
		{
			// The base class runs first on every call. The guards below make the wrapped stream be
			// disposed at most once, and only on an explicit dispose.
			base.Dispose(disposing);
			if (_disposed)
			{
				return;
			}
			if (!disposing)
			{
				return;
			}
			if (_wrappedStream != null)
			{
				_wrappedStream.Dispose();
				_wrappedStream = null;
			}
			_disposed = true;
		}
	}
}
