namespace TowarySlaboRotujace.Sfera
{
    /// <summary>Dane o sferze po inicjalizacji.</summary>
    public sealed class InfoSfery
    {
        public string Podmiot { get; set; }
        public string Nip { get; set; }
        public string Wersja { get; set; }

        /// <summary>Operator zalogowany w sferze.</summary>
        public string Operator { get; set; }

        public int IdProcesu { get; set; }

        /// <summary>
        /// Leaves every string null and IdProcesu at zero until a caller assigns them.
        /// </summary>
        public InfoSfery()
        {
        }
    }
}
