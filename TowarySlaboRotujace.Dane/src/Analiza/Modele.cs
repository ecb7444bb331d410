using System;
using System.ComponentModel;
using System.Data.SqlClient;

namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>Format wartości w komórce — wspólny dla widoku i eksportu.</summary>
    public enum EFormat
    {
        /// <summary>
        /// Tells the view and the export how to format the cell.
        /// </summary>
        Tekst,
        Ilosc,
        Kwota,
        Procent,
        Liczba,
        Dni,
        Data
    }

    /// <summary>Klasa rotacji towaru w przeanalizowanym okresie.</summary>
    public enum EKlasaRotacji
    {
        /// <summary>
        /// Given only when stock is positive and Rozchod is not positive. Rozchod includes RW when
        /// RotacjaZRw is set.
        /// </summary>
        MartwyZapas,    //jest zapas, ale nie sprzedano ani sztuki
        /// <summary>
        /// DniZapasu is strictly above ProgBardzoWolnyDni.
        /// </summary>
        BardzoWolny,
        /// <summary>
        /// DniZapasu is strictly above ProgWolnyDni but not above ProgBardzoWolnyDni.
        /// </summary>
        Wolny,
        Normalny,       //rotuje poprawnie
        /// <summary>
        /// StanAnalizy is zero or negative, whatever the sales.
        /// </summary>
        BrakNaStanie,
        /// <summary>
        /// Given for RodzajKod 2 (Usługa) and 16 (Opłata). This is checked before stock, so these
        /// never get another class.
        /// </summary>
        NieDotyczy      //bez stanu
    }

    /// <summary>Stan i jego wartość.</summary>
    public struct StanIWartosc
    {
        /// <summary>
        /// Both are zero when StanNaDzien returns no row for the item.
        /// </summary>
        public decimal Stan;
        public decimal Wartosc;
    }

    /// <summary>Jeden wiersz analizy — towar wraz z jego stanem, sprzedażą i wyliczoną rotacją.
    /// O zmianie powiadamia tylko zaznaczenie wiersza.</summary>
    public sealed class WierszAnalizy : INotifyPropertyChanged
    {
        //══════════════════════════════════════════════════════════════════════════════════════
        //   Dane z bazy
        //══════════════════════════════════════════════════════════════════════════════════════
        public int    TowarId       { get; set; }
        public string Symbol        { get; set; }
        public string Nazwa         { get; set; }
        /// <summary>tw_Rodzaj ze Subiekta: 1=Towar, 2=Usługa, 4=Opakowanie, 8=Komplet, 16=Opłata.</summary>
        public int    RodzajKod     { get; set; }
        public string Grupa         { get; set; }
        public string Jm            { get; set; }
        public bool   Zablokowany   { get; set; }
        public int    CzasDostawyDni{ get; set; }

        /// <summary>Jm, w której podano stan min w kartotece, i jej przelicznik na jm towaru.</summary>
        public string JmStanuMin           { get; set; }
        /// <summary>
        /// ZWiersza sets 1 when no conversion row was joined or the factor is not positive. The
        /// join only happens when the min-stock unit differs from the item's unit.
        /// </summary>
        public decimal PrzelicznikJmStanuMin { get; set; }

        /// <summary>Stan minimalny z kartoteki, w jm stanu min.</summary>
        public decimal? StanMinWJm { get; set; }

        /// <summary>Ceny netto z kartoteki towaru (zakupu i sprzedaży).</summary>
        public decimal? CenaZakupuKartoteka    { get; set; }
        public decimal? CenaSprzedazyKartoteka { get; set; }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Stan
        //══════════════════════════════════════════════════════════════════════════════════════
        public decimal StanBiezacy     { get; set; }
        public decimal Rezerwacje      { get; set; }
        /// <summary>
        /// Used as WartoscAnalizy when no end-of-period value was reconstructed.
        /// </summary>
        public decimal WartoscBiezaca  { get; set; }
        public decimal StanMinMagazyn  { get; set; }
        /// <summary>
        /// Date of the oldest movement that still has a remainder today. It does not depend on
        /// DataDo.
        /// </summary>
        public DateTime? NajstarszaPartia { get; set; }
        public DateTime? OstatniePrzyjecie { get; set; }
        public decimal WDrodze         { get; set; }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Sprzedaż — od - do
        //══════════════════════════════════════════════════════════════════════════════════════
        /// <summary>Ilość netto sprzedana w okresie (sprzedaż minus zwroty).</summary>
        public decimal  Sprzedano          { get; set; }
        /// <summary>Wartość netto sprzedaży (z pozycji dokumentów).</summary>
        public decimal  SprzedazNetto      { get; set; }
        /// <summary>Koszt ponoszony przy sprzedaży: towar z dokumentu magazynowego wg jego
        /// wartości tam, pozostałe wg ceny zakupu z kartoteki.</summary>
        public decimal  KosztSprzedanych   { get; set; }
        /// <summary>
        /// Counts distinct documents within the period only; the previous period is excluded.
        /// </summary>
        public int      DokumentySprzedazy { get; set; }
        /// <summary>Sprzedaż w analogicznym poprzednim okresie — do trendu.</summary>
        public decimal  SprzedanoPoprzedni { get; set; }
        /// <summary>Ile towaru zużyto w rozchodach wewnętrznych — nie jest sprzedażą.</summary>
        public decimal  ZuzycieRw          { get; set; }
        /// <summary>
        /// Covers the whole history, not just the period, restricted only by the warehouse filter.
        /// </summary>
        public DateTime? OstatniaSprzedaz  { get; set; }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Stan w okresie — rekonstrukcja z ruchów magazynowych
        //══════════════════════════════════════════════════════════════════════════════════════
        /// <summary>Stan na datę końca okresu.</summary>
        public decimal? StanNaKoniecOkresu   { get; set; }
        /// <summary>
        /// Null unless the period ended before today. In that case it is zero for items with
        /// nothing remaining.
        /// </summary>
        public decimal? WartoscNaKoniecOkresu{ get; set; }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Pola obliczane silnikiem
        //══════════════════════════════════════════════════════════════════════════════════════
        /// <summary>Stan brany do rotacji.</summary>
        public decimal StanAnalizy    { get; set; }
        /// <summary>
        /// The end-of-period value when one exists, otherwise the current value.
        /// </summary>
        public decimal WartoscAnalizy { get; set; }
        /// <summary>
        /// Sprzedano, plus ZuzycieRw when RotacjaZRw is set.
        /// </summary>
        public decimal Rozchod        { get; set; }
        public decimal SredniaDzienna { get; set; }
        /// <summary>
        /// Null when there is no outflow. Negative stock counts as zero.
        /// </summary>
        public decimal? DniZapasu     { get; set; }
        /// <summary>Ile razy stan odnowił się w okresie.</summary>
        public decimal? Rotacja       { get; set; }
        public decimal? Wspolczynnik  { get; set; }
        public int?   DniBezSprzedazy { get; set; }
        public int?   WiekZapasuDni   { get; set; }
        /// <summary>Porównanie z poprzednim okresem: dodatni — rośnie, ujemny — spada.</summary>
        public decimal? ZmianaSprzedazyProc { get; set; }
        public EKlasaRotacji Klasa    { get; set; }
        /// <summary>
        /// "-" marks items with no positive net sales.
        /// </summary>
        public string KlasaAbc        { get; set; }
        public decimal PropozycjaMin  { get; set; }
        public decimal NadwyzkaIlosc  { get; set; }
        public decimal NadwyzkaWartosc{ get; set; }
        /// <summary>
        /// Falls back to the catalogue purchase price when there is no positive stock and value.
        /// </summary>
        public decimal? SredniaCenaPartii { get; set; }

        /// <summary>Towar, którego wersja demo nie zmienia.</summary>
        public bool Demo { get; set; }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Zaznaczenie wiersza
        //══════════════════════════════════════════════════════════════════════════════════════
        private bool _zaznaczony;

        /// <summary>
        /// Only this property raises PropertyChanged, and only on a real change. Bound views do not
        /// refresh other properties after Wylicz.
        /// </summary>
        public bool Zaznaczony
        {
            get { return _zaznaczony; }
            set
            {
                if (_zaznaczony == value) return;
                _zaznaczony = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Zaznaczony"));
            }
        }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   Właściwości wyliczane — do odczytu
        //══════════════════════════════════════════════════════════════════════════════════════
        public string Rodzaj
        {
            get
            {
                // Codes outside the listed ones show as "Inny".
                switch (RodzajKod)
                {
                    case 1:  return "Towar";
                    case 2:  return "Usługa";
                    case 4:  return "Opakowanie";
                    case 8:  return "Komplet";
                    case 16: return "Opłata";
                    default: return "Inny";
                }
            }
        }

        public string KlasaOpis
        {
            get { return OpisKlasy(Klasa); }
        }

        public string ZablokowanyTekst
        {
            get { return Zablokowany ? "tak" : ""; }
        }

        /// <summary>Stan minimalny z kartoteki przeliczony na jm towaru.</summary>
        public decimal? StanMinKartoteka
        {
            // Example: a minimum of 2 in a unit with factor 12 gives 24 in the item's unit.
            get { return StanMinWJm.HasValue ? (decimal?)(StanMinWJm.Value * PrzelicznikJmStanuMin) : null; }
        }

        //══════════════════════════════════════════════════════════════════════════════════════
        //   INotifyPropertyChanged — tylko Zaznaczony
        //══════════════════════════════════════════════════════════════════════════════════════
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An unknown value gives an empty string.
        /// </summary>
        public static string OpisKlasy(EKlasaRotacji k)
        {
            switch (k)
            {
                case EKlasaRotacji.MartwyZapas:   return "Martwy zapas";
                case EKlasaRotacji.BardzoWolny:   return "Bardzo wolno rotujący";
                case EKlasaRotacji.Wolny:         return "Wolno rotujący";
                case EKlasaRotacji.Normalny:      return "Normalna rotacja";
                case EKlasaRotacji.BrakNaStanie:  return "Brak na stanie";
                case EKlasaRotacji.NieDotyczy:    return "Nie dotyczy (bez stanu)";
                default:                          return "";
            }
        }
    }
}
