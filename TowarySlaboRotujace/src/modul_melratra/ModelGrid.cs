/*
 * One product row for a grid, holding quantity sold and stock figures, with a stock-to-sales ratio
 * and a type label computed on each read.
 */
namespace modul_melratra
{
    public class GridRow
    {
        #region pola
        public int    TwRodzaj      { get; set; }
        public int    TwId {get; set;}
        public string TwSymbol {get; set;}
        public string TwNazwa {get; set;}
        public string TwGrupa {get; set;}
        public decimal Sprzedano {get; set;}
        public string TwJm {get; set;}
        public decimal Stan { get; set; }
        public decimal StanNaDzien {get; set;}
        /// <summary>
        /// Stock on the date divided by quantity sold, e.g. 50 over 10 gives 5; with no positive
        /// sales it yields 0 if both are 0, otherwise 999.
        /// </summary>
        public decimal Wspolczynnik { get {
                if (Sprzedano > 0)
                    return StanNaDzien / Sprzedano;
                else if (Sprzedano == 0 && StanNaDzien == 0)
                    return 0;
                else
                    return 999;
            }
        }
        public string Rodzaj
        {
            get
            {
                // Codes other than 1, 2, 4 and 8 fall back to ---.
                switch (TwRodzaj)
                {
                    case (1): return "Towar";
                    case (2): return "Usługa";
                    case (4): return "Opak.";
                    case (8): return "Komplet";
                    default: return "---";
                }
           }
        }

        #endregion
    }
}
