using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace TowarySlaboRotujace.Klasy
{
    public static class Schowek
    {
        // Windows zwraca błąd CLIPBRD_E_CANT_OPEN (0x800401D0) gdy schowka nie da się zablokować -
        // najczęściej gdy trzyma go w tym momencie inny program (menedżer schowka, zdalny pulpit itp.)
        // Po wszystkich nieudanych próbach sprawdzamy, czy tekst i tak nie wylądował w schowku
        private const int Proby = 3;
        private const int PrzerwaMs = 100;
        /// <summary>
        /// Retries up to Proby times, PrzerwaMs apart, then makes one final attempt without copy,
        /// so a busy clipboard costs at least 300 ms before the error.
        /// </summary>
        public static void Skopiuj(string tekst)
        {
            // Null becomes empty so the comparison in JestWSchowku has a real string to match.
            if (tekst == null)
            {
                tekst = "";
            }

            Exception ostatniWyjatek = null;
            for (int i = 0; i < Proby; i++)
            {
                try
                {
                    // With copy true the text is meant to stay on the clipboard after the program
                    // closes.
                    Clipboard.SetDataObject(tekst, true);
                    return;
                }
                catch (ExternalException ex)
                {
                    ostatniWyjatek = ex;
                }

                // A failed call may still have stored the text, so this stops retrying once it is
                // there.
                if (JestWSchowku(tekst))
                {
                    return;
                }

                Thread.Sleep(PrzerwaMs);
            }

            // Wszystkie próby się nie powiodły, ale tekst mógł mimo to trafić do schowka
            try
            {
                Clipboard.SetDataObject(tekst, false);
                return;
            }
            catch (ExternalException ex)
            {
                ostatniWyjatek = ex;
            }
            if (JestWSchowku(tekst))
            {
                return;
            }

            // The last clipboard error is kept as the inner exception.
            throw new InvalidOperationException("Schowek jest zajęty przez inny program. Zamknij programy korzystające ze schowka (menedżer schowka, zdalny pulpit) i spróbuj ponownie.", ostatniWyjatek);
        }
        private static bool JestWSchowku(string tekst)
        {
            try
            {
                return Clipboard.ContainsText() && Clipboard.GetText() == tekst;
            }
            catch (ExternalException)
            {
                // Read errors count as "not there", so this check itself never throws
                // ExternalException.
                return false;
            }
        }
    }
}
