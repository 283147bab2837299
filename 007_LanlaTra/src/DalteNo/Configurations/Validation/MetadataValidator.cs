using System.Text;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// A validator for checking the format of a CSV that can have values quoted.
    /// Checks value against the metadata format [key1=value1; key2=value2] etc.
    /// </summary>
    public class MetadataValidator : IMetadataValidator
    {
	    /// <summary>
	    /// Checks whether the formatting of the CSV metadata is valid.
	    /// </summary>
	    /// <param name="value">The metadata to validate.</param>
	    /// <param name="error">The message if value is not valid.</param>
	    /// <returns></returns>
	    public bool IsValid(string value, out string error)
	    {
		    if (string.IsNullOrEmpty(value))
		    {
			    error = "Value cannot be null.";
			    return false;
		    }

	        // A leading separator would otherwise be added to the first key, so it is rejected up
	        // front.
	        if (value[0] == ',' || value[0] == ';')
	        {
	            error = "Value should not start with separator characters ',' or ';'.";
	            return false;
	        }

	        ParseState state = ParseState.Key;
            int i = 0;
            var keyBuilder = new StringBuilder(); ;

            var valueBuilder = new StringBuilder();
            
		    while (i < value.Length)
		    {

		        char c = value[i];

		        /*
		         * depending on the parser's current state,
		         * specific behavior should occur when certain characters are encountered.
		         */
		        switch (state)
		        {
                    /*
                      * Parser is in key parsing state.
                      */
		            case ParseState.Key:
		                switch (c)
		                {
                            /*
                             * When ';' and ',' are present, it is invalid syntax because 
                             * key is specified without value.
                             */
		                    case '=':
		                       

		                        // A key made only of whitespace counts as empty, so " =v" is
		                        // rejected.
		                        if (string.IsNullOrEmpty(keyBuilder.ToString().Trim()))
		                        {
		                            error = string.Format("Parsed null key at position {0}", i);
		                            return false;
		                        }

		                        state = ParseState.Value;
		                        break;
                            case ';':
                            case ',':
                                // A separator reached while still reading a key means a pair had
                                // no '=', for example "a;b=c" fails at the first ';'.
                                error = string.Format("Failed to find value following key: {0}", keyBuilder);
                    		    return false;
		                    default:
		                        keyBuilder.Append(c);
		                        break;
		                }

		                break;

                       /*
                        * Parser is currently parsing a value.
                        */
		            case ParseState.Value:
		                switch (c)
		                {
                              /*
                                  * If the parser encounters a pair separator,
                                  * this means the value has ended.
                                  */
		                    case ',':
		                    case ';':

                        	        //ensure the value is not null
		                            if (string.IsNullOrEmpty(valueBuilder.ToString().Trim()))
		                            {
		                                error = string.Format("Parsed null value for key '{0}'", keyBuilder);
		                                return false;
		                            }

		                            // Both builders are cleared after each pair, so the error
		                            // messages only ever name the key currently being parsed.
		                            keyBuilder.Clear();
		                            valueBuilder.Clear();
		                            state = ParseState.Key;
		                            break;
		                    case '=':
		                        // An unquoted '=' inside a value is an error; it has to be quoted
		                        // or escaped to appear in a value.
		                        error = string.Format("Unexpected '=' character at position {0} in value for key '{1}'.", i, keyBuilder);
		                        return false;

                                /*
                                 * If the parser encounters a quotation mark, this means that
                                 * the entire contents within the the quotes is a value.
                                 */
		                    case '"':
		                        state = ParseState.Quotes;
		                        break;

                                /*
                                 * If the parser encounters the escape character, it will check the
                                 * next character and ensure it can be escaped properly. For example
                                 * the value "C:\Program Files\.NET" will have it's
                                 * '\' characters interpreted as escape sequences.
                                 */
		                    case '\\':
		                        // The escaped character is appended as a literal, which skips its
		                        // normal meaning, so "a=x\;y" is one value "x;y".
		                        i++;

                                /*
			                        * If the parser is currently at the string length, this means it is a trailing
			                        * character and is invalid.
                                  */
		                        if (i == value.Length)
		                        {
		                            error = "Value cannot end with an escape character '`'.";
		                            return false;
		                        }

		                        valueBuilder.Append(value[i]);
		                        break;
		                    default:
		                        valueBuilder.Append(c);
		                        break;
		                }

		                break;
                    
		                /*
                         * In the quotes state, the parser will attempt to determine whether
                         * the contents within a quote section are either escape sequences or
                         * an end of quote section.
                         */
		            case ParseState.Quotes:
		                // Inside quotes every character, the quote marks included, goes into the
		                // value, so separators and '=' are kept as text.
		                valueBuilder.Append(c);

		                switch (c)
		                {
                            /*
                             * If a quote is ending, move back to value parsing.
                             */
		                    case '"':
		                        state = ParseState.Value;
		                        break;

                            /*
                             * If an escape character is encountered, it will attempt to check the
                             * next character to ensure it is a valid escape sequence. For example,
                             * if the parser encounters the string '"my `"string`"', it will interpret
                             * the string between the quotes to be exactly 'my `"string`"' and not 'my '.
                             */
		                    case '\\':
		                        // The escaped character is consumed together with its backslash,
		                        // so an escaped quote does not close the quoted section.
		                        i++;

		                        if (i == value.Length)
		                        {
		                            error = "Value cannot end with an escape character '`'.";
		                            return false;
		                        }

		                        valueBuilder.Append(value[i]);
		                        break;
		                }

		                break;
		        }

		        // This one increment serves every state; the escape branches add a second step to
		        // skip the escaped character.
		        i++;

		    }

            /*
             * If the parser has ended and parser state is still in parsing the key, this means that
             * the key was specified with no value.
             * i.e, "madeuppair;" - madeuppair is a key with no value
             */
		    if (state == ParseState.Key)
		    {
		        error = string.Format("Key specified without value: {0}", keyBuilder);
		        return false;

		    }

           /*
            * If the parser has ended and parser state is still in quotes, this means that there is an
            * unterminated quote string. Unterminated quote value is invalid.
            * i.e, "madeuppair="unterminatedquotestring
            */
		    if (state == ParseState.Quotes)
		    {
		        error = string.Format("Unterminated quote string for key '{0}' with value '{1}'", keyBuilder,
		            valueBuilder);
		        return false;
		    }


		    // This checks the last pair, which is not followed by a separator. For example
		    // "a=b;c=" fails here with an empty value for c.
		    if (string.IsNullOrEmpty(valueBuilder.ToString().Trim()))
		    {
		        error = string.Format("Parsed null value for key '{0}'", keyBuilder);
		        return false;
		    }
		
		    error = null;
		    return true;
	    }

        /*
         * The states of the metadata pair parser
         */
	    private enum ParseState
	    {
            /*
             * Parsing starts off in key state
             */
		    Key,

            /*
             * Once a '=' is encountered, the parser is in value state.
             */
		    Value,

            /*
             * Once a '"' is encountered, the parser is in quote state.
             */
		    Quotes
	    }
    }
}
