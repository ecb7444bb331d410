using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TowarySlaboRotujace.Dane
{
    /// <summary>
    /// Wynik oceny wersji Subiekta GT zapisanej we właściwości 'nwer' bazy.
    /// </summary>
    public enum EStanWersji
    {
        Zgodna,     // >= Subiekt GT 1.89
        Starsza,    // < 1.89
        Nieznana    // nie udało się rozpoznać
    }

    public static class WersjaSubiekta
    {
        /// <summary>Najniższa wspierana wersja Subiekta GT.</summary>
        public const string Minimum = "1.89";

        /// <summary>
        /// Anchored only at the start, so trailing text is ignored. SP and HF are optional, and HF
        /// may appear without SP. "1.89 SP2 HF3" gives [1,89,2,3].
        /// </summary>
        private static readonly Regex Wzor = new Regex(
            @"^\s*(\d+)\.(\d+)(?:\s*SP\s*(\d+))?(?:\s*HF\s*(\d+))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rozkłada wersję na pola (major, minor, SP, HF). Zwraca null, gdy nie da się jej rozpoznać.
        /// </summary>
        public static int[] Rozloz(string wersja)
        {
            if (string.IsNullOrWhiteSpace(wersja)) return null;
            Match m = Wzor.Match(wersja);
            if (!m.Success) return null;
            int[] pola = new int[4];
            // Missing SP or HF become 0, so "1.89" equals "1.89 SP0". Parts are compared as
            // integers, so "1.9" (minor 9) counts as older than "1.89".
            for (int i = 0; i < 4; i++)
                pola[i] = m.Groups[i + 1].Success
                    ? int.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture)
                    : 0;
            return pola;
        }

        /// <summary>Porównanie pole po polu (major, minor, SP, HF).</summary>
        public static int Porownaj(string a, string b)
        {
            int[] pa = Rozloz(a), pb = Rozloz(b);
            if (pa == null || pb == null) throw new ArgumentException("Wersja nieczytelna: „" + (pa == null ? a : b) + "”.");
            for (int i = 0; i < 4; i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return 0;
        }

        public static EStanWersji Ocen(string wersja)
        {
            // Checked first so that Porownaj cannot throw here. Minimum always parses.
            if (Rozloz(wersja) == null) return EStanWersji.Nieznana;
            return Porownaj(wersja, Minimum) >= 0 ? EStanWersji.Zgodna : EStanWersji.Starsza;
        }

        /// <summary>Treść komunikatu dla bazy; null, gdy wersja jest w porządku.</summary>
        public static string Komunikat(string wersja)
        {
            switch (Ocen(wersja))
            {
                case EStanWersji.Starsza:
                    // Trim is reached only for a parseable, hence non-null, wersja.
                    return "Program jest zgodny z Subiektem GT od wersji " + Minimum + ". " +
                           "Wykryto wersję " + wersja.Trim() + " — raporty mogą liczyć błędnie. " +
                           "Zaktualizuj Subiekta.";
                case EStanWersji.Nieznana:
                    // Also returned for a value that is present but does not parse.
                    return "Nie udało się ustalić wersji Subiekta GT w tej bazie (brak właściwości „nwer”). " +
                           "Program jest zgodny z Subiektem GT od wersji " + Minimum + " — jeśli masz starszą, " +
                           "raporty mogą liczyć błędnie.";
                default:
                    return null;
            }
        }
    }
}
