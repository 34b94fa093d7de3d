/*
 * Holds the password and account-lockout rules as static values and checks a candidate password
 * against them. ResetXTPasswordRules and ResetAccountLockoutRules overwrite the mutable XT
 * minimums and lockout settings, so every caller sees the last values set.
 * CheckPasswordValueErrors applies general checks first, then length and character-class checks
 * whose rules depend on the flag passed in. It returns true and sets a message when the password
 * fails.
 */
using System;
using System.Linq;
using SecureShell;

namespace ZalvaniaManager

{
    public static class PasswordRules
    {
        /// <summary>
        /// Puts each bullet of the multi-line error messages on a new, indented line.
        /// </summary>
        private static readonly string LIST_SEP = System.Environment.NewLine + "  • ";
        public const int MaxMaxPasswordLength = 511;
        public const int DefaultMinPasswordLengthXT = 8;
        public const int DefaultMinLetters = 2;
        public const int DefaultMinNonLetters = 2;
        public const int DefaultMinLowercase = 1;
        public const int DefaultMinUppercase = 1;
        public const int DefaultMinDigits = 1;
        public const int DefaultMinSymbols = 1;
        private const int DefaultLockTimeMinutes = 15;
        private const int DefaultFailIntervalMinutes = 12;
        private const int DefaultFailCount = 12;
        /// <summary>
        /// The starting values equal the defaults converted to seconds: 15 × 60 = 900 and 12 × 60 =
        /// 720.
        /// </summary>
        public static int LockTimeSeconds = 900;
        public static int FailIntervalSeconds = 720;
        public static int FailCount = 12;
        public static int MinPasswordLengthXT = 8;
        public const int MinMinXTPasswordLength = 8;

        //default value for comparison purpose only

        public const int DefaultMinXTPasswordLength = 8;
        public static int MinDigits = 1;
        public static int MinLowercase = 1;
        public static int MinUppercase = 1;
        public static int MinSymbols = 1;
        public const int MinMinLowerCase = 1;
        public const int MinMinUpperCase = 1;
        public const int MinMinDigits = 1;
        public const int MinMinSymbols = 1;
        /// <summary>
        /// Each per-class maximum is tied to MaxMaxPasswordLength (511).
        /// </summary>
        public const int MaxMinLowerCase = MaxMaxPasswordLength;
        public const int MaxMinUpperCase = MaxMaxPasswordLength;
        public const int MaxMinDigits = MaxMaxPasswordLength;
        public const int MaxMinSymbols = MaxMaxPasswordLength;
        public const int MinLockTime = 1;
        public const int MinFailInterval = 1;
        public const int MinFailCount = 1;
        public const int MaxLockTime = 52560000;
        public const int MaxFailInterval = 1440;
        public const int MaxFailCount = 99999;

        private static string BOOL_SYMBOL(bool value)
        {
            return value ? "✔" : "❌";
        }
        /// <summary>
        /// CheckPasswordValueErrors compares the result with the input to detect palindromes.
        /// </summary>
        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            System.Array.Reverse(charArray);
            return new string(charArray);
        }
        /// <summary>
        /// The XT minimum can be changed through ResetXTPasswordRules, while the other case is
        /// fixed at 6.
        /// </summary>
        public static int MinPasswordLength(bool isXT)
        {
            return isXT ? MinPasswordLengthXT : 6;
        }
        public static int MaxPasswordLength(bool isXT)
        {
            return isXT ? MaxMaxPasswordLength : 30;
        }
        public static int MinMinPasswordLength(bool isXT)
        {
            return isXT ? MinMinXTPasswordLength : 4;
        }
        public static void ResetXTPasswordRules(int minLength = DefaultMinPasswordLengthXT, int minDigits = DefaultMinDigits, int minLowercase = DefaultMinLowercase, int minUppercase = DefaultMinUppercase, int minSymbols = DefaultMinSymbols)
        {
            MinPasswordLengthXT = minLength;
            MinDigits = minDigits;
            MinLowercase = minLowercase;
            MinUppercase = minUppercase;
            MinSymbols = minSymbols;
        }
        public static void ResetAccountLockoutRules(int lockTime = -1, int failInterval = -1, int failCount = -1)
        {
            // A value of -1 selects the default. For example, ResetAccountLockoutRules(60) gives
            // LockTimeSeconds 60, FailIntervalSeconds 720 and FailCount 12.
            LockTimeSeconds = lockTime == -1 ? DefaultLockTimeMinutes * 60 : lockTime;
            FailIntervalSeconds = failInterval == -1 ? DefaultFailIntervalMinutes * 60 : failInterval;
            FailCount = failCount == -1 ? DefaultFailCount : failCount;
        }
        /// <summary>
        /// Returns true exactly when errorMessage is non-empty, meaning the password is rejected.
        /// errorMessage is reset first, so a password that passes returns false with an empty
        /// message.
        /// </summary>
        public static bool CheckPasswordValueErrors(string accountName, string password, bool isLinux, ref string errorMessage)
        {
            int invalidcharPosition;
            int UpperCount = 0;
            int LowerCount = 0;
            int NumberCount = 0;
            int SymbolCount = 0;
            int minPassLength;
            char[] invalidChars = { ':', ';', '\\' };    // This needs to match the list in Gen2 in SetConsolePassword()

            errorMessage = string.Empty;
            string accountDesc = string.IsNullOrEmpty(accountName) ? "Password" : "Account password";

            // The empty, account-name and palindrome checks return at once, before any characters
            // are counted.
            if (string.IsNullOrEmpty(password))
            {
                errorMessage = "Password may not be empty";
                return true;
            }
            if (!string.IsNullOrEmpty(accountName) && password.Contains(accountName, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Password may not contain the account name (case-insensitive)";
                return true;
            }
            // For example, "Abba" reversed is "abbA", which matches when case is ignored, so it is
            // rejected. Any single-character password is also a palindrome.
            if (password.Equals(Reverse(password), StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Password may not be a palindrome (same forwards as backwards, case-insensitive)";
                return true;
            }

            // Each character lands in exactly one class, tested in this order: not a letter or
            // digit counts as a symbol, then digit, then lowercase. Any remaining letter counts as
            // uppercase, even a letter that has no case.
            for (int i = 0; i < password.Length; i++)
            {
                if (!Char.IsLetterOrDigit(password[i])) { SymbolCount++; continue; }
                if (Char.IsDigit(password[i])) { NumberCount++; continue; }
                if (Char.IsLower(password[i])) { LowerCount++; continue; }
                { UpperCount++; }
            }

            minPassLength = MinPasswordLength(isLinux);
            // Only one failure is reported, in this order: invalid character, too short, too long,
            // then the class rules.
            if ((invalidcharPosition = password.IndexOfAny(invalidChars)) >= 0)
            {
                errorMessage = accountDesc + " contains an invalid character: \"" + password[invalidcharPosition] + "\"";
            }
            else if (password.Length < minPassLength)
            {
                errorMessage = accountDesc + " must be at least " + minPassLength + " characters in length";
            }
            else if (password.Length > MaxPasswordLength(isLinux))
            {
                errorMessage = accountDesc + " may be at most " + MaxPasswordLength(isLinux) + " characters in length";
            }
            else if (!isLinux)
            {
                // This branch ignores MinDigits and the other configurable counts and needs 2
                // letters and 2 non-letters. For example, "abcd1!" has 4 letters and 2 non-letters
                // and passes, while "abcdef1" fails with 1 non-letter.
                int lettercount = LowerCount + UpperCount;
                int nonlettercount = SymbolCount + NumberCount;

                if (lettercount < DefaultMinLetters || nonlettercount < DefaultMinNonLetters)
                {
                    // lettercount > DefaultMinLetters - 1 is the same test as lettercount >= 2, so
                    // each mark shows whether that class is met.
                    errorMessage = accountDesc + " must contain a minimum number of each of the following different character types:" + LIST_SEP +
                        DefaultMinLetters + " Letters (a-zA-Z) " + BOOL_SYMBOL(lettercount > DefaultMinLetters - 1) + LIST_SEP +
                        DefaultMinNonLetters + " Non-letters (0-9, symbols) " + BOOL_SYMBOL(nonlettercount > DefaultMinNonLetters - 1);
                }
            }
            else if (NumberCount < MinDigits || LowerCount < MinLowercase || UpperCount < MinUppercase || SymbolCount < MinSymbols)
            {
                // Each of the four configurable minimums must be met, and the message marks all
                // four. At the defaults, "Abcdef12" fails only on symbols.
                errorMessage = accountDesc + " must contain a minimum number of each of the following different character types:" + LIST_SEP +
                MinLowercase + " Lowercase letters (a-z) " + BOOL_SYMBOL(LowerCount >= MinLowercase) + LIST_SEP +
                MinUppercase + " Uppercase letters (A-Z) " + BOOL_SYMBOL(UpperCount >= MinUppercase) + LIST_SEP +
                MinDigits + " Digits (0-9) " + BOOL_SYMBOL(NumberCount >= MinDigits) + LIST_SEP +
                MinSymbols + " Symbols (not letter or digit) " + BOOL_SYMBOL(SymbolCount >= MinSymbols);
            }

            return errorMessage.Length > 0;
        }
    }
}
