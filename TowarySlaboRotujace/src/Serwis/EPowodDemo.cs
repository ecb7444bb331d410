namespace TowarySlaboRotujace.Serwis
{
    /// <summary>Dlaczego program działa w trybie demo (diagnostyka licencji).</summary>
    public enum EPowodDemo
    {
        /// <summary>
        /// Only this value means the licence is valid; every later member is a reason for demo
        /// mode.
        /// </summary>
        Licencjonowany,     //licencja ważna — nie demo
        BrakKluczaLubNip,
        BrakLicencji,
        BlednyKlucz,
        Zablokowana,
        Wygasla,
        BladPobrania,       //nie udało się pobrać licencji z serwera
        NiezgodnyNip        //licencja na inny NIP niż podmiot
    }
}
