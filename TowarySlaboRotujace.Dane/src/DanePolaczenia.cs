/*
 * Holds the server, login and database settings and turns them into a SqlClient connection string
 * or a short display text.
 */
using System.Data.SqlClient;

namespace TowarySlaboRotujace.Dane
{
    /// <summary>Parametry połączenia z serwerem SQL Subiekta GT.</summary>
    public class DanePolaczenia
    {
        public string Serwer { get; set; }
        public bool AutentykacjaWindows { get; set; }
        public string Uzytkownik { get; set; }
        public string Haslo { get; set; }
        public string Baza { get; set; }

        /// <summary>Buduje connection string; baza jest dołączana tylko wtedy, gdy została wskazana.</summary>
        public string ConnectionString(int limitPolaczeniaSek = 30)
        {
            // A null server becomes empty and surrounding spaces are trimmed. NeverBlock keeps the
            // pool from failing new attempts straight away after an earlier connection error.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
            {
                DataSource = (Serwer ?? "").Trim(),
                ConnectTimeout = limitPolaczeniaSek,
                ApplicationName = PolaczenieSubiekta.NazwaAplikacji,
                PoolBlockingPeriod = PoolBlockingPeriod.NeverBlock
            };
            // With Windows authentication the user name and password are left out even when they
            // are set.
            if (AutentykacjaWindows)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                sb.UserID = Uzytkownik ?? "";
                sb.Password = Haslo ?? "";
            }
            // When no database is set, the login's default database is used. ListaPodmiotow relies
            // on this.
            if (!string.IsNullOrWhiteSpace(Baza))
                sb.InitialCatalog = Baza.Trim();
            return sb.ConnectionString;
        }

        /// <summary>Krótki opis połączenia do wyświetlenia.</summary>
        public string Opis()
        {
            // The password is not part of this text.
            return Serwer + (string.IsNullOrWhiteSpace(Baza) ? "" : " / " + Baza) +
                   (AutentykacjaWindows ? " (Windows)" : " (użytkownik " + Uzytkownik + ")");
        }
    }
}
