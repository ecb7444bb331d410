using System;
using System.Runtime.InteropServices;
using GTHResultTlumacz;


namespace TowarySlaboRotujace
{
    /// <summary>
    /// Maps Sfera exceptions to user messages. Hints are added only for the four HRESULT codes
    /// below; any other error gets only the translated description.
    /// </summary>
    internal static class BledySfery
    {
        private const string Produkt = "Subiekt";

        /// <summary>Subiekt GT nie zalogował operatora (brak/nieaktywny operator albo złe hasło).</summary>
        private const uint BRAK_WYBRANEGO_UZYTKOWNIKA = 0x8004132BU; // 2147750699

        /// <summary>Nie da się połączyć z serwerem SQL.</summary>
        private const uint NIE_MOZNA_POLACZYC_Z_SERWEREM = 0x80041329U; // 2147750697

        /// <summary>Na serwerze nie ma wskazanej bazy (podmiotu).</summary>
        private const uint BAZA_NIE_ISTNIEJE = 0x80041328U; // 2147750696

        /// <summary>Baza jest zbyt stara dla tej wersji programu (konwersja nieuruchomiona).</summary>
        private const uint BAZA_STARSZA_OD_PROGRAMU = 0x80041327U; // 2147750695

        /// <summary>Stała końcówka z miejscem do poprawy danych (jedna z trzech grup na ekranie START).</summary>
        private const string GDZIE_POPRAWIC = " Sprawdź dane na ekranie START: „1. Połączenie z bazą danych”, „2. Podmiot” i „3. Sfera (operator Subiekta GT)”.";

        /// <summary>Komunikat dla błędu z kodu HRESULT.</summary>
        public static string Opisz(Exception ex)
        {
            // The product name goes to the translator; OpiszStartSfery builds its hints on this
            // same text.
            return SferaGTTlumaczBledow.ZnajdzBlad(ex, Produkt);
        }

        /// <summary>
        /// Komunikat do popupu START SFERY: opis błędu plus wskazówka, co poprawić, dla znanych kodów HRESULT
        /// (baza starsza niż program, brak podmiotu na serwerze, odrzucone logowanie do serwera SQL,
        /// niezalogowany operator). Każdy inny błąd — sam opis.
        /// </summary>
        public static string OpiszStartSfery(Exception ex)
        {
            string podstawa = Opisz(ex);
            uint kod = KodHResult(ex);

            // Codes are compared as uint, so the constants must stay unsigned. A code of 0 means
            // no COMException was found, and it falls through to default.
            switch (kod)
            {
                case BAZA_STARSZA_OD_PROGRAMU:
                    return podstawa + " Uruchom Subiekta GT na tym podmiocie i wykonaj konwersję bazy, potem ponów operację.";
                case BAZA_NIE_ISTNIEJE:
                    return podstawa + " Na wskazanym serwerze nie ma podmiotu o tej nazwie albo nie da się go otworzyć." + GDZIE_POPRAWIC;
                case NIE_MOZNA_POLACZYC_Z_SERWEREM:
                    return podstawa + " Serwer SQL odrzucił logowanie — sprawdź adres serwera, użytkownika i hasło SQL (albo autentykację Windows)." + GDZIE_POPRAWIC;
                case BRAK_WYBRANEGO_UZYTKOWNIKA:
                    return podstawa + " Subiekt GT nie zalogował operatora: nie ma takiego operatora w tym podmiocie, operator jest nieaktywny albo hasło jest błędne (także gdy hasło nie zostało wpisane)." + GDZIE_POPRAWIC;
                default:
                    return podstawa;
            }
        }

        /// <summary>Pobiera kod HRESULT z pierwszego napotkanego <see cref="COMException"/> (wyjątek lub jego wyjątki wewnętrzne).</summary>
        private static uint KodHResult(Exception ex)
        {
            // Walks the InnerException chain, so a COMException wrapped by other layers still
            // yields its code. The first one found wins.
            for (Exception walker = ex; walker is not null; walker = walker.InnerException)
            {
                if (walker is COMException com)
                {
                    // unchecked: these failure codes have the top bit set, so ErrorCode is a
                    // negative int. The cast reinterprets the bits as the 0x8004… values above
                    // instead of throwing.
                    return unchecked((uint)com.ErrorCode);
                }
            }
            // 0 matches no case, so the caller returns only the description.
            return 0U;
        }
    }
}
