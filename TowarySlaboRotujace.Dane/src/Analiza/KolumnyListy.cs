/*
 * Defines the fixed catalogue of columns for the analysis result list. Each KolumnaListy entry
 * pairs a string id, a header, a property name and a display format with a lambda that reads the
 * value from a WierszAnalizy row, plus an optional tooltip and visibility flag. Callers either
 * walk Wszystkie in its stored order or fetch one column by id through Znajdz. The list is built
 * once, when the static class is first used, and the same instance is returned to every caller.
 */
using System.Collections.Generic;
using System.Linq;

namespace TowarySlaboRotujace.Dane.Analiza
{
    public static class KolumnyListy
    {
        /// <summary>
        /// All 32 ids are distinct, so they work as lookup keys. Header text is not unique: both
        /// "klasa" and "rotacja" show "Rotacja", so code must identify a column by id, never by
        /// header. The third argument repeats the lambda's property name as a plain string, which
        /// renaming the WierszAnalizy property will not update, so change both together. Seven
        /// entries pass domyslnieWidoczna: false explicitly and "klasa" passes true; the rest use
        /// the constructor default. The prop_min, nadw_il and nadw_wart values are the fields that
        /// PropozycjaStanow.Wylicz fills.
        /// </summary>
        public static readonly IReadOnlyList<KolumnaListy> Wszystkie = new List<KolumnaListy>
        {
            new KolumnaListy("klasa", "Rotacja", "KlasaOpis", EFormat.Tekst,
                w => w.KlasaOpis,
                "Martwy zapas: towar ze stanem, którego nie sprzedano w okresie analizy. Wolno / bardzo wolno rotujący: zapasu starczy na dłużej niż progi z Ustawień. Brak na stanie: sprzedaje się, a stanu nie ma.",
                domyslnieWidoczna: true),
            new KolumnaListy("symbol", "Symbol", "Symbol", EFormat.Tekst, w => w.Symbol),
            new KolumnaListy("nazwa", "Nazwa", "Nazwa", EFormat.Tekst, w => w.Nazwa),
            new KolumnaListy("grupa", "Grupa", "Grupa", EFormat.Tekst, w => w.Grupa),
            new KolumnaListy("rodzaj", "Rodzaj", "Rodzaj", EFormat.Tekst, w => w.Rodzaj, domyslnieWidoczna: false),
            new KolumnaListy("jm", "J.m.", "Jm", EFormat.Tekst, w => w.Jm),
            new KolumnaListy("stan", "Stan", "StanAnalizy", EFormat.Ilosc, w => w.StanAnalizy,
                "Stan na koniec okresu analizy; gdy okres kończy się dziś, stan bieżący. Magazyn z filtra albo suma wszystkich."),
            new KolumnaListy("stan_dzis", "Stan dziś", "StanBiezacy", EFormat.Ilosc, w => w.StanBiezacy,
                "Stan bieżący (dziś), dla porównania ze stanem na koniec okresu.", true, true),
            new KolumnaListy("wartosc", "Wartość mag.", "WartoscAnalizy", EFormat.Kwota, w => w.WartoscAnalizy,
                "Wartość magazynowa pozycji: pozostałe ilości dostaw w cenach zakupu (FIFO Subiekta), każda partia zaokrąglona do grosza, jak zestawienie Subiekta „Remanent na dzień dowolny”."),
            new KolumnaListy("cena_sr", "Śr. cena zakupu", "SredniaCenaPartii", EFormat.Kwota, w => w.SredniaCenaPartii,
                "Wartość magazynowa / stan (średnia cena partii na stanie); bez stanu cena zakupu z kartoteki."),
            new KolumnaListy("sprzedano", "Sprzedano", "Sprzedano", EFormat.Ilosc, w => w.Sprzedano,
                "Ilość sprzedana w okresie (faktury, paragony, rachunki; korekty i zwroty ze znakiem), w jednostce podstawowej."),
            new KolumnaListy("netto", "Sprzedaż netto", "SprzedazNetto", EFormat.Kwota, w => w.SprzedazNetto),
            new KolumnaListy("rw", "Zużycie (RW)", "ZuzycieRw", EFormat.Ilosc, w => w.ZuzycieRw,
                "Rozchód wewnętrzny (RW) w okresie, np. surowiec zużyty w produkcji. Liczy się do rotacji, gdy zaznaczysz „Wliczaj RW do rotacji”.",
                domyslnieWidoczna: false),
            new KolumnaListy("sr_dzienna", "Śr. dzienna", "SredniaDzienna", EFormat.Ilosc, w => w.SredniaDzienna,
                "Rozchód w okresie / liczba dni okresu."),
            new KolumnaListy("dni_zapasu", "Dni zapasu", "DniZapasu", EFormat.Dni, w => w.DniZapasu,
                "Na ile dni starczy stanu przy dotychczasowym tempie: stan / średnia dzienna. Puste = brak rozchodu w okresie."),
            new KolumnaListy("rotacja", "Rotacja", "Rotacja", EFormat.Liczba, w => w.Rotacja,
                "Ile razy w okresie obrócił się zapas: koszt sprzedanych / wartość magazynowa (przybliżenie wartością na koniec okresu)."),
            new KolumnaListy("wspolczynnik", "Współczynnik", "Wspolczynnik", EFormat.Liczba, w => w.Wspolczynnik,
                "Stan / sprzedano, jak w wersji 1.x. Puste = brak sprzedaży (w 1.x było 999)."),
            new KolumnaListy("zmiana", "Zmiana sprzedaży", "ZmianaSprzedazyProc", EFormat.Procent, w => w.ZmianaSprzedazyProc,
                "Sprzedana ilość w okresie wobec takiego samego okresu bezpośrednio wcześniej. Duży spadek = towar „gaśnie”."),
            new KolumnaListy("abc", "ABC", "KlasaAbc", EFormat.Tekst, w => w.KlasaAbc,
                "A: towary dające łącznie 80 % sprzedaży netto okresu, B: kolejne 15 %, C: reszta, „-”: brak sprzedaży."),
            new KolumnaListy("ostatnia_sprz", "Ostatnia sprzedaż", "OstatniaSprzedaz", EFormat.Data, w => w.OstatniaSprzedaz,
                "Data ostatniej sprzedaży w całej historii (magazyn z filtra)."),
            new KolumnaListy("dni_bez", "Dni bez sprzedaży", "DniBezSprzedazy", EFormat.Dni, w => w.DniBezSprzedazy,
                "Od ostatniej sprzedaży do dziś. Puste = nigdy nie sprzedany."),
            new KolumnaListy("ostatnie_przyj", "Ostatnie przyjęcie", "OstatniePrzyjecie", EFormat.Data, w => w.OstatniePrzyjecie,
                "Data ostatniej dostawy, przyjęcia lub przesunięcia na magazyn. Świeża dostawa przy braku sprzedaży = zakup do wyjaśnienia."),
            new KolumnaListy("wiek", "Wiek zapasu", "WiekZapasuDni", EFormat.Dni, w => w.WiekZapasuDni,
                "Dni od najstarszej partii, która dziś jest jeszcze na stanie (FIFO)."),
            new KolumnaListy("rez", "Rezerwacje", "Rezerwacje", EFormat.Ilosc, w => w.Rezerwacje, domyslnieWidoczna: false),
            new KolumnaListy("w_drodze", "W drodze (ZD)", "WDrodze", EFormat.Ilosc, w => w.WDrodze,
                "Ilość na niezrealizowanych zamówieniach do dostawców.", domyslnieWidoczna: false),
            new KolumnaListy("min_kart", "Stan min.", "StanMinKartoteka", EFormat.Ilosc, w => w.StanMinKartoteka,
                "Stan minimalny z kartoteki towaru, przeliczony na jednostkę podstawową."),
            new KolumnaListy("min_mag", "Min. magazynu", "StanMinMagazyn", EFormat.Ilosc, w => w.StanMinMagazyn,
                "Stan minimalny ustawiony dla magazynu (tw_Stan), używany przez generator zamówień Subiekta z opcją „per magazyn”.",
                domyslnieWidoczna: false),
            new KolumnaListy("czas_dost", "Czas dostawy", "CzasDostawyDni", EFormat.Dni, w => w.CzasDostawyDni,
                "Średni czas dostawy z kartoteki towaru (dni); 0 = nieustawiony, propozycja bierze wartość z Ustawień.", domyslnieWidoczna: false),
            new KolumnaListy("prop_min", "Propozycja min.", "PropozycjaMin", EFormat.Ilosc, w => w.PropozycjaMin,
                "Średnia dzienna x (czas dostawy + zapas bezpieczeństwa)."),
            new KolumnaListy("nadw_il", "Nadwyżka", "NadwyzkaIlosc", EFormat.Ilosc, w => w.NadwyzkaIlosc,
                "Stan ponad propozycję stanu minimalnego (dla martwego zapasu: cały stan)."),
            new KolumnaListy("nadw_wart", "Nadwyżka (wartość)", "NadwyzkaWartosc", EFormat.Kwota, w => w.NadwyzkaWartosc,
                "Nadwyżka x średnia cena zakupu: kapitał zamrożony ponad potrzebny zapas."),
            new KolumnaListy("zablokowany", "Zablokowany", "ZablokowanyTekst", EFormat.Tekst, w => w.ZablokowanyTekst, domyslnieWidoczna: false),
        };

        /// <summary>
        /// Linear search comparing ids with the string == operator, which is ordinal and
        /// case-sensitive, so "Stan" does not find "stan". When nothing matches, FirstOrDefault
        /// yields the default value of KolumnaListy, so callers must check the result before using
        /// it.
        /// </summary>
        public static KolumnaListy Znajdz(string id)
        {
            // Because the ids are unique, the first match is the only one. If a duplicate id were
            // added, the earlier entry would hide the later one.
            return Wszystkie.FirstOrDefault(k => k.Id == id);
        }
    }
}
