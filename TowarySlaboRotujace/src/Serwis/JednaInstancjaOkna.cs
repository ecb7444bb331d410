using System;
using System.Threading;
using System.Windows;

namespace TowarySlaboRotujace.Serwis
{
    /// <summary>
    /// Jedna instancja programu: nazwany mutex wskazuje pierwszą instancję, a nazwane zdarzenie
    /// przekazuje jej prośbę kolejnej o pokazanie okna.
    /// </summary>
    public static class JednaInstancjaOkna
    {
        private const string NazwaMutexu = "TowarySlaboRotujace_MELRATRA_Instancja";
        private const string NazwaZdarzenia = "TowarySlaboRotujace_MELRATRA_PokazOkno";

        /// <summary>
        /// Holding the reference stops the mutex from being collected and released while the
        /// program runs.
        /// </summary>
        private static Mutex _mutex;          // trzymany przez cały czas życia programu
        private static EventWaitHandle _zdarzenie;

        /// <summary>True, gdy to pierwsza instancja programu.</summary>
        public static bool Zajmij()
        {
            // The flag is true only when this call created the mutex, which makes this the first
            // instance.
            _mutex = new Mutex(true, NazwaMutexu, out bool pierwsza);
            return pierwsza;
        }

        /// <summary>Prosi działającą instancję o pokazanie okna; false, gdy ta jeszcze nie nasłuchuje.</summary>
        public static bool PokazIstniejace()
        {
            // Returns false until the first instance has called Nasluchuj and created the event.
            if (!EventWaitHandle.TryOpenExisting(NazwaZdarzenia, out EventWaitHandle zdarzenie)) return false;
            using (zdarzenie) zdarzenie.Set();
            return true;
        }

        /// <summary>Czeka w tle na prośby kolejnych instancji i wykonuje akcję w wątku okien WPF.</summary>
        public static void Nasluchuj(Action akcja)
        {
            // The dispatcher is captured here, so this must be called once the WPF Application
            // exists.
            var dyspozytor = Application.Current.Dispatcher;
            // With auto-reset, each Set wakes the loop once, and Sets made before the wake merge
            // into one.
            _zdarzenie = new EventWaitHandle(false, EventResetMode.AutoReset, NazwaZdarzenia);
            // A background thread, so waiting here never keeps the process alive on exit.
            new Thread(() =>
            {
                while (_zdarzenie.WaitOne())
                    dyspozytor.BeginInvoke(akcja);
            }) { IsBackground = true, Name = "JednaInstancjaOkna" }.Start();
        }
    }
}
