/*
 * Appends timestamped entries to one text file per day. All instances share one static lock, so
 * writes from several threads or several PlikLog objects never interleave inside a file.
 */
using System;
using System.IO;

namespace TowarySlaboRotujace.Serwis
{
    /// <summary>
    /// Log w pliku tekstowym &lt;katalog&gt;\&lt;nazwa&gt;_&lt;rrrr-MM-dd&gt;.txt — jeden plik na dzień.
    /// Można pisać z wielu wątków naraz.
    /// </summary>
    public class PlikLog
    {
        private static readonly object Blokada = new object();

        private readonly string _katalog;
        private readonly string _nazwa;

        public PlikLog(string katalog, string nazwa)
        {
            _katalog = katalog;
            _nazwa = nazwa;
        }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj)
        {
            DateTime teraz = DateTime.Now;
            string czas = teraz.ToString("yyyy-MM-dd HH:mm:ss");
            // A Naglowek entry becomes a blank line plus a banner with the time, such as
            // "==================== 2026-06-30 08:15:00 Start ====================". Other kinds
            // become "time [Ostrzezenie] message".
            string wpis = rodzaj == ERodzajInfo.Naglowek
                ? Environment.NewLine + "==================== " + czas + " " + wiadomosc + " ====================" + Environment.NewLine
                : czas + " [" + rodzaj + "] " + wiadomosc + Environment.NewLine;
            lock (Blokada)
            {
                // The folder is created on every write, so a folder deleted while the program runs
                // is made again.
                Directory.CreateDirectory(_katalog);
                // The date in the file name comes from the same DateTime as the entry's timestamp,
                // so the text of an entry and the file it lands in always agree on the day.
                File.AppendAllText(Path.Combine(_katalog, _nazwa + "_" + teraz.ToString("yyyy-MM-dd") + ".txt"), wpis);
            }
        }
    }
}
