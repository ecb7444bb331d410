/*
 * Runs a COM automation session on one dedicated STA background thread. Every COM call is queued
 * as a delegate into a BlockingCollection and run in order by that thread, and the caller gets a
 * Task that the thread completes. UruchomAsync first ends any running session; then, on that
 * thread, it reads entity info, builds the GT object with server, database, credentials and
 * operator, and starts it in the background. Only after success does it publish Info,
 * BazaUruchomiona, SerwerUruchomiony and Uruchomiona. The started object lives in _subiekt, and
 * ZakonczAsync and UstawStanMinKartotekiAsync queue their work against it.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TowarySlaboRotujace.Dane;

namespace TowarySlaboRotujace.Sfera
{
    /// <summary>
    /// Sesja Sfery (automatyzacja COM Subiekta GT, obiekt InsERT.GT) wołana późnym wiązaniem (dynamic).
    /// Obiekty Sfery są jednowątkowe (STA), dlatego każde wywołanie COM wykonuje jeden wątek STA.
    /// </summary>
    public static class SferaService
    {
        private const int ProduktSubiekt = 1;
        private const int AutentykacjaWindows = 1, AutentykacjaMieszana = 0;
        /// <summary>
        /// The start options are bit flags: UruchomNowaInstancja | UruchomWTle gives 2 | 4 = 6.
        /// </summary>
        private const int UruchomDopasuj = 0, UruchomNowaInstancja = 2, UruchomWTle = 4;

        /// <summary>
        /// An unbounded queue consumed only by _watek. Add never blocks, so callers can queue work
        /// while earlier items are still running.
        /// </summary>
        private static readonly BlockingCollection<Action> _kolejka = new BlockingCollection<Action>();
        private static readonly object _blokada = new object();
        private static Thread _watek;
        /// <summary>
        /// Read and released only inside delegates run on the queue thread, so the COM object stays
        /// on the apartment that created it.
        /// </summary>
        private static dynamic _subiekt;

        public static bool Uruchomiona { get; private set; }
        public static string BazaUruchomiona { get; private set; }
        public static string SerwerUruchomiony { get; private set; }
        public static InfoSfery Info { get; private set; }

        /// <summary>Uruchamia Sferę w tle dla podmiotu z <paramref name="dane"/> i loguje operatora.</summary>
        public static async Task<InfoSfery> UruchomAsync(DanePolaczenia dane, string nazwaOperatora, string haslo)
        {
            // A second start replaces the session: the old one is ended and released first, so two
            // sessions never exist together.
            if (Uruchomiona) await ZakonczAsync();
            InfoSfery info = await NaWatkuSfery(() =>
            {
                Type typGT = Type.GetTypeFromProgID("InsERT.GT");
                if (typGT == null)
                    throw new InvalidOperationException("Na tym komputerze nie ma Sfery dla Subiekta GT. " +
                        "Zainstaluj Subiekta GT ze Sferą albo uruchom program na komputerze, na którym Subiekt GT jest zainstalowany.");
                try
                {
                    // Entity info is read before any COM object is created. A failure here is
                    // wrapped by the catch below, like any other start error.
                    InfoPodmiotu podmiot = PolaczenieSubiekta.PobierzInfoPodmiotu(dane);
                    dynamic dodatki = Activator.CreateInstance(Type.GetTypeFromProgID("InsERT.Dodatki", true));
                    dynamic gt = Activator.CreateInstance(typGT);
                    gt.Produkt = ProduktSubiekt;
                    gt.Serwer = dane.Serwer;
                    gt.Baza = dane.Baza;
                    gt.Autentykacja = dane.AutentykacjaWindows ? AutentykacjaWindows : AutentykacjaMieszana;
                    // The SQL login and password are set only for mixed authentication. Every
                    // password goes to the COM object only after passing through dodatki.Szyfruj.
                    if (!dane.AutentykacjaWindows)
                    {
                        gt.Uzytkownik = dane.Uzytkownik ?? "";
                        gt.UzytkownikHaslo = dodatki.Szyfruj(dane.Haslo ?? "");
                    }
                    gt.Operator = nazwaOperatora;
                    gt.OperatorHaslo = dodatki.Szyfruj(haslo ?? "");
                    // If Uruchom throws, the lines after the await are skipped, so Uruchomiona
                    // stays false.
                    _subiekt = gt.Uruchom(UruchomDopasuj, UruchomNowaInstancja | UruchomWTle);
                    return new InfoSfery
                    {
                        Podmiot = podmiot.NazwaDoTytulu,
                        Nip = podmiot.NIP,
                        Wersja = podmiot.WersjaGT,
                        Operator = nazwaOperatora,
                        IdProcesu = Environment.ProcessId   // Sfera działa w procesie programu (COM w procesie)
                    };
                }
                catch (Exception ex)
                {
                    // The original exception is kept as InnerException under the readable message.
                    throw new InvalidOperationException(BledySfery.OpiszStartSfery(ex), ex);
                }
            });
            // This runs on the awaiting context after the queue thread has finished, so the state
            // only ever describes a session that actually started.
            Info = info;
            BazaUruchomiona = dane.Baza;
            SerwerUruchomiony = dane.Serwer;
            Uruchomiona = true;
            return info;
        }

        /// <summary>Kończy sesję Sfery.</summary>
        public static Task ZakonczAsync()
        {
            // State is cleared at once, before the queued release runs, so callers see no session
            // even while the COM object is still closing.
            Uruchomiona = false;
            BazaUruchomiona = null;
            SerwerUruchomiony = null;
            Info = null;
            return NaWatkuSfery(() =>
            {
                // The bool result exists only because NaWatkuSfery needs a result type. Here false
                // means there was nothing to end.
                if (_subiekt == null) return false;
                try
                {
                    _subiekt.Zakoncz();
                }
                catch (Exception ex)
                {
                    // A failing Zakoncz is only logged. The object is still released and cleared
                    // below, so a later start is not blocked.
                    MainWindow.Loguj("Zakończenie Sfery: " + BledySfery.Opisz(ex), ERodzajInfo.Ostrzezenie);
                }
                Marshal.FinalReleaseComObject((object)_subiekt);
                _subiekt = null;
                return true;
            });
        }

        /// <summary>Zamykanie programu: kończy sesję i czeka na to najwyżej kilka sekund.</summary>
        public static void ZakonczPrzyZamykaniu()
        {
            // If no queue thread was ever started, no session can exist, so no thread is created
            // during shutdown.
            if (_watek == null) return;
            // After 10 seconds Wait returns false, and the result is ignored. An
            // AggregateException from the task is swallowed by the empty catch.
            try { ZakonczAsync().Wait(TimeSpan.FromSeconds(10)); }
            catch { /* zamknięcie programu nie czeka na Sferę */ }
        }

        /// <summary>Zapisuje w kartotece towaru (pole „Stan minimalny”) nową wartość, w jednostce stanu min.</summary>
        public static Task UstawStanMinKartotekiAsync(int towarId, double stanMin)
        {
            return NaWatkuSfery(() =>
            {
                // Checked on the queue thread, so it sees the same _subiekt that ZakonczAsync
                // clears there.
                if (_subiekt == null)
                    throw new InvalidOperationException("Sfera nie jest uruchomiona. Uruchom ją na ekranie START.");
                try
                {
                    dynamic towar = _subiekt.TowaryManager.WczytajTowar(towarId);
                    try
                    {
                        towar.StanMinimalny = stanMin;
                        towar.Zapisz();
                    }
                    finally
                    {
                        // The product object is closed even when setting StanMinimalny or Zapisz
                        // throws. The exception still reaches the outer catch.
                        towar.Zamknij();
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(BledySfery.Opisz(ex), ex);
                }
                return true;
            });
        }

        /// <summary>Wykonuje pracę na wątku STA Sfery.</summary>
        private static Task<T> NaWatkuSfery<T>(Func<T> praca)
        {
            // The lock makes lazy creation of the single thread safe when two callers queue work
            // at once.
            lock (_blokada)
            {
                if (_watek == null)
                {
                    _watek = new Thread(() =>
                    {
                        // GetConsumingEnumerable blocks while the queue is empty, so the thread
                        // waits for work for the whole life of the program. IsBackground keeps it
                        // from holding the process open.
                        foreach (Action a in _kolejka.GetConsumingEnumerable()) a();
                    }) { IsBackground = true, Name = "Sfera" };
                    _watek.SetApartmentState(ApartmentState.STA);
                    _watek.Start();
                }
            }
            // RunContinuationsAsynchronously stops awaiting code from continuing inline on the STA
            // thread when SetResult is called, so the thread goes straight back to the queue.
            var wynik = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _kolejka.Add(() =>
            {
                // Exceptions are stored in the task instead of escaping. An escaping exception
                // would end the foreach loop and with it the queue thread.
                try { wynik.SetResult(praca()); }
                catch (Exception ex) { wynik.SetException(ex); }
            });
            return wynik.Task;
        }
    }
}
