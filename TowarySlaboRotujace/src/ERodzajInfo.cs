namespace TowarySlaboRotujace
{
    /// <summary>Rodzaj wpisu w logu.</summary>
    public enum ERodzajInfo
    {
        /// <summary>
        /// Passed to PlikLog. Zwykly is the default in MainWindow.Loguj.
        /// </summary>
        Zwykly,
        Sukces,
        Ostrzezenie,
        Blad,
        Naglowek    //początek sekcji w pliku logu
    }
}
