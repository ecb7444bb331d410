using System;
using System.IO;
using System.Xml.Linq;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace.Serwis
{
    /// <summary>
    /// Pierwsze uruchomienie wersji 2.0: przeniesienie ustawień z pliku wersji 1.x
    /// (%APPDATA%\Zenrilor\MELRATRA\Ustawienia.xml). Plik wersji 1.x zostaje bez zmian.
    /// </summary>
    public static class PrzejscieZWersji1
    {
        public static readonly string SciezkaPliku = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenrilor", "MELRATRA", "Ustawienia.xml");

        /// <summary>
        /// Przenosi ustawienia 1.x do aktywnego profilu, każdą dodatkową licencję do osobnego profilu.
        /// Zwraca ścieżkę pliku 1.x, gdy coś przeniesiono; null, gdy pliku nie ma albo nie da się go odczytać.
        /// </summary>
        public static string Importuj(UstawieniaAplikacji u)
        {
            if (!File.Exists(SciezkaPliku)) return null;
            Profil aktywny = u.Aktywny;
            // Work on a clone so that a read failure leaves the active profile untouched.
            Profil p = aktywny.Klonuj();
            XElement plik;
            try
            {
                // An element that is missing keeps the active profile's value. Text that cannot be
                // converted, for example in the int or bool fields, throws and falls into the
                // catch.
                plik = XDocument.Load(SciezkaPliku).Root;
                p.MSSQL_Adres = (string)plik.Element("MSSQL_Adres") ?? p.MSSQL_Adres;
                p.MSSQL_Autentykacja = (bool?)plik.Element("MSSQL_Autentykacja") ?? p.MSSQL_Autentykacja;
                p.MSSQL_User = (string)plik.Element("MSSQL_User") ?? p.MSSQL_User;
                p.MSSQL_PasswordEnc = (string)plik.Element("MSSQL_PasswordEnc") ?? p.MSSQL_PasswordEnc;
                p.ERP_Podmiot = (string)plik.Element("ERP_Podmiot") ?? p.ERP_Podmiot;
                p.ERP_Operator = (string)plik.Element("ERP_Operator") ?? p.ERP_Operator;
                p.ERP_OperatorHasloEnc = (string)plik.Element("ERP_OperatorHasloEnc") ?? p.ERP_OperatorHasloEnc;
                p.Licencja_NIP = (string)plik.Element("Licencja_NIP") ?? p.Licencja_NIP;
                p.Licencja_Klucz = (string)plik.Element("Licencja_Klucz") ?? p.Licencja_Klucz;
                p.Analiza_MagazynId = (int?)plik.Element("Analiza_MagazynId") ?? p.Analiza_MagazynId;
                p.Analiza_GrupaId = (int?)plik.Element("Analiza_GrupaId") ?? p.Analiza_GrupaId;
            }
            catch (Exception ex)
            {
                MainWindow.Loguj("Nie udało się odczytać ustawień wersji 1.x (" + SciezkaPliku + "): " + ex.Message, ERodzajInfo.Blad);
                return null;
            }
            p.UzupelnijBraki();
            // The clone replaces the active profile at the same list position, so that position
            // and the active profile name stay as they were.
            u.Profile[u.Profile.IndexOf(aktywny)] = p;

            // Dodatkowe klucze licencji z 1.x — każdy we własnym profilu (kopia aktywnego z tą licencją).
            foreach (XElement licencja in plik.Elements("Licencja"))
            {
                // Each clone is taken from the imported profile, so it shares the imported
                // connection and analysis settings.
                Profil kopia = p.Klonuj();
                kopia.Licencja_NIP = (string)licencja.Attribute("NIP") ?? "";
                kopia.Licencja_Klucz = (string)licencja.Attribute("Klucz") ?? "";
                kopia.NazwaProfilu = "Licencja " + kopia.Licencja_NIP;
                // Name clash check ignores case. For example, "Licencja 123" becomes "Licencja 123
                // (2)", then "(3)".
                for (int i = 2; u.CzyIstniejeProfil(kopia.NazwaProfilu); i++)
                    kopia.NazwaProfilu = "Licencja " + kopia.Licencja_NIP + " (" + i + ")";
                u.Profile.Add(kopia);
            }
            return SciezkaPliku;
        }
    }
}
