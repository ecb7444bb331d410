// ZAMIENNIK (stub) tłumacza błędów Sfery producenta (biblioteka GTHResultTlumacz), której tu nie ma.
// Podaje nazwę produktu, komunikat pierwszego COMException w łańcuchu wyjątków (albo samego wyjątku)
// i jego kod HRESULT w postaci 0x8004132B.
using System;
using System.Runtime.InteropServices;

namespace GTHResultTlumacz
{
    public static class SferaGTTlumaczBledow
    {
        public static string ZnajdzBlad(Exception ex, string produkt)
        {
            Exception zrodlo = ex;
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is COMException)
                {
                    zrodlo = e;
                    break;
                }
            }
            return produkt + ": " + zrodlo.Message + " (0x" + zrodlo.HResult.ToString("X8") + ")";
        }
    }
}
