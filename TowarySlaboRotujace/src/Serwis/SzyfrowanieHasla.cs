using System;
using System.Security.Cryptography;
using System.Text;

namespace TowarySlaboRotujace.Serwis
{
    /// <summary>
    /// Szyfrowanie haseł w ustawieniach przez DPAPI (konto bieżącego użytkownika Windows), zapis w Base64.
    /// Hasła zapisanego na innym koncie lub komputerze nie da się odczytać.
    /// </summary>
    public static class SzyfrowanieHasla
    {
        public static string Zaszyfruj(string haslo)
        {
            // Null or empty input is never passed to DPAPI and is stored as "".
            if (string.IsNullOrEmpty(haslo)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(haslo), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Hasło jawne; "" gdy puste albo nie do odszyfrowania.</summary>
        public static string Odszyfruj(string zaszyfrowane)
        {
            if (string.IsNullOrEmpty(zaszyfrowane)) return "";
            try
            {
                // Optional entropy is null on both sides, so only the current user's DPAPI key
                // decides whether this works.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(zaszyfrowane), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                // Bad Base64 and a failed decryption both give "", the same as an empty password.
                return "";
            }
        }

        /// <summary>True, gdy hasło jest puste albo daje się odszyfrować na tym koncie.</summary>
        public static bool CzyMoznaOdszyfrowac(string zaszyfrowane)
        {
            // The input is checked for emptiness separately, because "" from Odszyfruj can also
            // mean a failure.
            return string.IsNullOrEmpty(zaszyfrowane) || Odszyfruj(zaszyfrowane) != "";
        }
    }
}
