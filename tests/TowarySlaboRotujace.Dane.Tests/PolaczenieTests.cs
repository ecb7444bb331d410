/*
 * Tests DanePolaczenia.ConnectionString, PolaczenieSubiekta helpers and WersjaSubiekta without a
 * SQL server. Connection strings are parsed back with SqlConnectionStringBuilder, and the
 * entity-info call is expected to fail on input checks before it connects. OpiszBlad is checked by
 * message fragments for exceptions that don't come from the SQL server. Version strings are
 * compared field by field, with the service pack ranked before the hotfix.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using Xunit;

namespace TowarySlaboRotujace.Dane.Tests
{
    public class PolaczenieTests
    {
        [Fact]
        public void ConnectionString_logowanie_Windows_lub_SQL_i_baza_tylko_wskazana()
        {
            // Server and database are trimmed. With Windows login the user is left out even when
            // set, and a blank database gives no Initial Catalog.
            var windows = new SqlConnectionStringBuilder(new DanePolaczenia
            {
                Serwer = " SERWER\\INSERTGT ", AutentykacjaWindows = true, Uzytkownik = "sa", Haslo = "tajne", Baza = " "
            }.ConnectionString());
            // ConnectionString(5) sets the connect timeout to 5 seconds.
            var sql = new SqlConnectionStringBuilder(new DanePolaczenia
            {
                Serwer = "SERWER\\INSERTGT", Uzytkownik = "sa", Haslo = "tajne", Baza = " Firma "
            }.ConnectionString(5));

            Assert.Equal("SERWER\\INSERTGT", windows.DataSource);
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal("", windows.UserID);
            Assert.Equal("", windows.InitialCatalog);
            Assert.False(sql.IntegratedSecurity);
            Assert.Equal("sa", sql.UserID);
            Assert.Equal("tajne", sql.Password);
            Assert.Equal("Firma", sql.InitialCatalog);
            Assert.Equal(5, sql.ConnectTimeout);
        }

        [Fact]
        public void PobierzInfoPodmiotu_bez_bazy_nie_laczy_sie_z_serwerem()
        {
            // An empty Baza throws before any connection attempt, so the server name here need not
            // exist.
            var blad = Assert.Throws<ArgumentException>(() =>
                PolaczenieSubiekta.PobierzInfoPodmiotu(new DanePolaczenia { Serwer = "SERWER", Baza = "" }));
            Assert.Equal("Nie wskazano podmiotu (bazy).", blad.Message);
        }

        [Fact]
        public void OpiszBlad_tlumaczy_bledy_spoza_serwera_SQL()
        {
            var dane = new DanePolaczenia { Serwer = "SERWER\\INSERTGT" };

            // A Win32Exception wrapped in AggregateException is still recognised, and the message
            // quotes the server name.
            Assert.Contains("„SERWER\\INSERTGT” — serwer nie istnieje lub odmówiono dostępu",
                PolaczenieSubiekta.OpiszBlad(new AggregateException(new Win32Exception()), dane));
            Assert.StartsWith("Nieprawidłowy adres serwera SQL",
                PolaczenieSubiekta.OpiszBlad(new ArgumentException("zły adres"), dane));
            // A timeout is recognised even with null connection data.
            Assert.StartsWith("Program nie dostał w limicie czasu wolnego połączenia",
                PolaczenieSubiekta.OpiszBlad(new InvalidOperationException("Timeout expired."), null));
            // Other exceptions fall back to a fixed prefix, a newline and the original message.
            Assert.Equal("Błąd podczas pracy z bazą Subiekta GT:\nindeks",
                PolaczenieSubiekta.OpiszBlad(new ArgumentOutOfRangeException(null, "indeks"), dane));
            Assert.Equal("Błąd podczas pracy z bazą Subiekta GT:\ninny",
                PolaczenieSubiekta.OpiszBlad(new InvalidOperationException("inny"), dane));
        }

        /// <summary>
        /// "1.9" counts as older than "1.89" because fields compare as numbers (9 &lt; 89), while
        /// "2.0" is newer. Empty or unreadable text gives Nieznana.
        /// </summary>
        [Theory]
        [InlineData("1.89", EStanWersji.Zgodna)]
        [InlineData("1.89 SP1 HF2", EStanWersji.Zgodna)]
        [InlineData("2.0", EStanWersji.Zgodna)]
        [InlineData("1.88 SP5 HF9", EStanWersji.Starsza)]
        [InlineData("1.9", EStanWersji.Starsza)]
        [InlineData("", EStanWersji.Nieznana)]
        [InlineData("wersja testowa", EStanWersji.Nieznana)]
        public void WersjaSubiekta_ocenia_wersje_pole_po_polu(string wersja, EStanWersji oczekiwany)
        {
            Assert.Equal(oczekiwany, WersjaSubiekta.Ocen(wersja));
            // Komunikat returns null only for a compatible version.
            Assert.Equal(oczekiwany == EStanWersji.Zgodna, WersjaSubiekta.Komunikat(wersja) == null);
        }

        [Fact]
        public void WersjaSubiekta_porownuje_SP_przed_HF_i_odrzuca_nieczytelne()
        {
            // A service pack outranks a hotfix: "1.89 SP1" > "1.89 HF3".
            Assert.True(WersjaSubiekta.Porownaj("1.89 SP1", "1.89 HF3") > 0);
            Assert.True(WersjaSubiekta.Porownaj("1.89 SP1 HF1", "1.89 SP1 HF2") < 0);
            // Spaces around the version are trimmed before it goes into the message.
            Assert.Contains("1.88 SP5", WersjaSubiekta.Komunikat(" 1.88 SP5 "));
            // Unreadable input is reported with the offending text in quotes.
            Assert.Contains("„abc”", Assert.Throws<ArgumentException>(() => WersjaSubiekta.Porownaj("1.89", "abc")).Message);
        }
    }
}
