/*
 * Carries either a log message with its kind or a progress step (done out of total). Each
 * constructor fills one pair and leaves the other at default values.
 */
using System.Xml.Serialization;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace;

public class WiadomoscLoga
{
    public string Wiadomosc { get; private set; }

    public ERodzajInfo RodzajInfo { get; private set; }

    public int WykonanaOperacja { get; set; }

    public int SumaOperacji { get; set; }

    public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
    {
        Wiadomosc = wiadomosc;
        RodzajInfo = rodzajInfo;
    }

    public WiadomoscLoga(int operacja, int sumaOperacji)
    {
        WykonanaOperacja = operacja;
        SumaOperacji = sumaOperacji;
    }
}
