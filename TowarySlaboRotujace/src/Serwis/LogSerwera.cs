/*
 * Sends one start-up usage record (licence NIP, entity NIP, database name) through the API client
 * held in UstawieniaGlobalne. A refusal from the server and any thrown exception both become a
 * warning in the main window log, so the caller never sees a failure.
 */
using System;

namespace TowarySlaboRotujace.Serwis
{
    /// <summary>Log uruchomienia dodatku wysyłany przez API producenta. Błąd wysyłki nie przerywa pracy.</summary>
    public static class LogSerwera
    {
        public static void WyslijLogUruchomienia(string nipLicencji, string nipPodmiotu, string baza)
        {
            try
            {
                if (!UstawieniaGlobalne.ApiZenrilor.WyslijLogUzycia(UstawieniaGlobalne.Pobierz_DaneDodatku(), nipLicencji, nipPodmiotu, baza))
                    MainWindow.Loguj("Log uruchomienia nie został przyjęty przez serwer.", ERodzajInfo.Ostrzezenie);
            }
            catch (Exception ex)
            {
                MainWindow.Loguj("Log uruchomienia nie został wysłany: " + ex.Message, ERodzajInfo.Ostrzezenie);
            }
        }
    }
}
