using System;
using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public class ResponseRuleHelper : IResponseRuleHelper
    {
        public static string ContentTypeHeader = "Content-Type";

        private static readonly byte[] Jpeg = { 0xff, 0xd8, 0xff };
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] Gif87a = { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 };
        private static readonly byte[] Gif89a = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
        private static readonly byte[] Tiff1 = { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] Tiff2 = { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] Ico1 = { 0x00, 0x00, 0x01, 0x00 };
        private static readonly byte[] Ico2 = { 0x00, 0x00, 0x02, 0x00 };
        private static readonly byte[] Riff = { 0x52, 0x49, 0x46, 0x46 };

        /// <summary>
        /// Performs logic to determine when a finding may not be necessary.
        /// Note:  This is not a rule pre-requisite, since in this logic we will build some data to make determinations before firing events,
        /// whereas rule pre-requisites will have always already fired an event before the logic, were we would only be checking previously generated
        /// data.
        /// </summary>
        /// <param name="response">Response of request</param>
        /// <returns>True if deemed safe</returns>
        public bool IsFileTypeSafeAgainstParamPollAndClickjacking(ResponseDefinition response)
        {
            // Jan 2018:  Per new rule, only "complex content" will be flagged, so if the (redirect) response is an image, for example, we won't flag it.  
            // See Clickjacking and Parameter Pollution rules for more details.  Note that Yoke OOB does not currently specify responses for redirects and 
            // will simply ignore them.

            bool isHtml = IsHtmlContentType(response.ResponseHeaders);
            // Only HTML content can be flagged, so any other or missing content type counts as
            // safe straight away.
            if (isHtml)
            {
                // If the content type is HTML, make a decision based on the URL file extension.
                if (ResponseDefinition.IsFileExtensionForSafeFileType(response.RequestUrl))
                {
                    return true;
                }

                // If the file extension wasn't indicitative of a safe file type, did the byte analysis indicate an image?
                if (AreResponseBodyBytesForImage(response.ResponseBodyBytes))
                {
                    return true;
                }

                // An HTML response is flagged unless the URL extension or the body's image
                // signature shows it is a plain file.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Indicates whether or not a response has an HTML content type.
        /// </summary>
        private static bool IsHtmlContentType(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                // With no headers there is no content type, and the response is treated as not
                // HTML.
                return false;
            }

            foreach (var header in headers)
            {
                if (header.Name.Equals(ContentTypeHeader, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first Content-Type header is used, and its value is matched as a
                    // substring, so "text/html; charset=utf-8" counts as HTML.
                    return header.Value.ToLower().Contains("html");
                }
            }

            return false;
        }

        
        /// <summary>
        /// If the content is binary, were the magic bytes of the image types X-Ray supports?
        /// </summary>
        /// <param name="responseBodyBytes">Response body bytes</param>
        /// <returns>True if image</returns>
        private static bool AreResponseBodyBytesForImage(byte[] responseBodyBytes)
        {
            // Check for magic bytes of the image types X-Ray supports:
            byte b = 0;
            byte[] bytes = responseBodyBytes;
            if (bytes == null)
            {
                return false;
            }

            // Bodies shorter than 16 bytes are never treated as images, even when their leading
            // bytes match a signature. The length guard also keeps the fixed index reads below in
            // range.
            if (responseBodyBytes.Length >= 16)
			{
				// The first byte selects which signature to compare, so each case only needs to
				// check its own prefix length.
				b = responseBodyBytes[0];
				switch (b)
				{
					case (byte)0xFF:
                        return ByteArraysEqual(bytes, Jpeg, 3);

					case (byte) 'B':
                        // Only two bytes are compared here: 'B' followed by 'M'.
                        return (bytes[1] == 'M');
                   
                    case (byte) 137:
					    return ByteArraysEqual(bytes, Png, 8);

					case (byte) 'G':
                        return ByteArraysEqual(bytes, Gif87a, 6) || ByteArraysEqual(bytes, Gif89a, 6);

					case (byte) 'I':
                        return ByteArraysEqual(bytes, Tiff1, 4);

					case (byte) 'M':
                        return ByteArraysEqual(bytes, Tiff2, 4);

					// A leading zero byte that matches neither four-byte prefix breaks out and
					// falls through to false.
					case (byte) 0:
						if (ByteArraysEqual(bytes, Ico1, 4) || ByteArraysEqual(bytes, Ico2, 4))
						{
							return true;
						}

                        break;

					case (byte) 'R':
						// Googling riff verification
						if (ByteArraysEqual(bytes, Riff, 4))
						{
							// Besides the four-byte RIFF prefix, bytes 8 to 11 must read W, E, B,
							// P; any other RIFF content is not an image.
							switch ((char)bytes[8])
							{
								case 'W':
									switch ((char)bytes[9])
									{
										case 'E':
											switch ((char)bytes[10])
											{
												case 'B':
													switch ((char)bytes[11])
													{
														case 'P':
															return true;
													}

													break;
											}

											break;
									}
								    break;
							}
						}
						break;
				}
			}

			return false;
		}
	
        /// <summary>
        /// Compares only the first len bytes, and the caller must make sure both arrays hold at
        /// least len bytes. For example, len 3 with the Jpeg prefix checks bytes 0 to 2.
        /// </summary>
        private static bool ByteArraysEqual(byte[] b1, byte[] b2, int len)
        {
            for (var i = 0; i < len; ++i)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
