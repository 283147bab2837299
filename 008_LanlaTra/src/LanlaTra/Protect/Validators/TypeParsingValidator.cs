namespace LanlaTra.Protect.Validators {
	using System;

	public abstract class TypeParsingValidator : HeaderValidator {
		private static readonly Char[] COMMA = new Char[] { ',' };

		internal virtual Boolean IsValidAcceptHeader(String value) {
			//Accept = "Accept" ":"
			//         #( media-range [ accept-params ] )
			//media-range    = ( "* /*"
			//| ( type "/" "*" )
			//| ( type "/" subtype )
			//) * ( ";" parameter )
			//accept-params  = ";" "q" "=" qvalue * (accept-extension)
			//	accept-extension = ";" token[ "=" (token | quoted - string) ]

			String[] values = value.Split( COMMA, StringSplitOptions.RemoveEmptyEntries );
			// An empty or all-comma header yields no entries and counts as valid.
			for(Int32 processIdx = 0; processIdx < values.Length; processIdx++) {
				if(!IsValidAcceptTypeEntry( values[ processIdx ].Trim() )) {
					return false;
				}
			}
			return true;
		}

		protected static Boolean IsValidAcceptTypeEntry(String token) {
			//The asterisk "* " character is used to group media types into ranges, with "* /* "indicating all media
			//types and "type/* " indicating all subtypes of that type.
			//The media - range MAY include media type parameters that are applicable to that range.
			int pIdx = token.IndexOf(';');
			String typeToken;
			String qToken = null;
			if(pIdx == -1) {
				typeToken = token.Trim();
				qToken = null;
			} else {
				// Everything after the first ';' is checked as one q parameter, so any other
				// parameter or extension makes the entry invalid.
				String typeAndParam = token.Substring( pIdx + 1 ).Trim();
				typeToken = token.Substring( 0, pIdx ).Trim();
				qToken = typeAndParam;
			}
			if(!ValidateAcceptType(typeToken) ) {
				return false;
			}
			if(qToken != null) {
				if(!ValidateQValue(qToken)) {
					return false;
				}
			}

			return true;
		}

		private static Boolean ValidateQValue(String q) {
			if(!q.StartsWith( "q=" )) {
				return false;
			}
			try {
				// "q=" alone gives null, which Single.TryParse rejects.
				String vToken = q.Length > 2 ? q.Substring( 2 ) : null;
				Single result;
				return Single.TryParse( vToken, out result );
			}
			catch(Exception) {

			}
			return false;
		}

		private static Boolean ValidateAcceptType(String type) {
			Char nextChar;
			// Only the character set is checked: ASCII letters plus '+', '/', '*' and '-'. Digits
			// fail, and an empty type passes.
			for(Int32 fwdIdx = 0; fwdIdx < type.Length; fwdIdx++) {
				nextChar = type[ fwdIdx ];

				if(IsASCIILetter( nextChar ) || nextChar == '+') {
					continue;
				}
				if(nextChar != '/' && nextChar != '*' && nextChar != '-') {
					return false;
				}
			}
			return true;
		}
	}
}
