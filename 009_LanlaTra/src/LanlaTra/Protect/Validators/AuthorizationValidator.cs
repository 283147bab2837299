namespace LanlaTra.Protect.Validators
{
    public class AuthorizationValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidAuthorizationChars(value);
        }

        /// <summary>
        /// Allows only ASCII letters, digits, '=', space, '/' and '+'. The value must not be null.
        /// </summary>
        private static bool IsValidAuthorizationChars(string authorization)
        {
            for (var idx = 0; idx < authorization.Length; idx++)
            {
                var c = authorization[idx];
                if (!IsASCIILetter(c) && !IsASCIINumber(c) && c != '=' && c != ' ' && c != '/' && c != '+')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
