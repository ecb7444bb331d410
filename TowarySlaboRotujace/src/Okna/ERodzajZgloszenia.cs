namespace TowarySlaboRotujace.Okna
{
    /// <summary>Rodzaj zgłoszenia wysyłanego z okna „Zgłoś błąd” / „Zgłoś sugestię”.</summary>
    public enum ERodzajZgloszenia
    {
        /// <summary>
        /// ZgloszenieWindow treats every value other than Sugestia as a bug report.
        /// </summary>
        Blad,
        Sugestia
    }
}
