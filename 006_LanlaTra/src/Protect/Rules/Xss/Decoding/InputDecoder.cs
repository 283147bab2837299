/*
 * Prepares text for XSS checks by first replacing JavaScript letter escapes and then decoding
 * named HTML5 entities; null or empty input is returned unchanged.
 */
using System;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
	/// <summary>
	/// Provides methods for decoding a string
	/// </summary>
	public class InputDecoder
	{
		private readonly Html5EntityDecoder _html5EntityDecoder = new Html5EntityDecoder();
		
		public string Decode(string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}

			bool replaced;
			// The order matters because decoded escapes can form entity names: &\x6ct; becomes
			// &lt; here and then < in the next pass.
			value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out replaced);
			
			bool decoded;
			value = _html5EntityDecoder.Decode(value, out decoded);
			
			return value;
		}
	}
}
