/*
 * Settings tab that binds five numeric text boxes and one checkbox to the active profile. A table
 * of `PoleLiczbowe` entries holds, for each box, its range, its label and the delegates that read
 * and write the profile. The fields are filled on the first `Loaded`. Saving validates every field
 * and the order of the thresholds, then writes into the model, calls `UIManager.Zapisz` and raises
 * `UstawieniaZapisane`. Two links open the data and log folders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace.Ustawienia
{
    public partial class OgolneView : UserControl
    {
        /// <summary>
        /// Stops `ZapiszDoModelu` from copying still-empty boxes into the profile. It also stops a
        /// repeated `Loaded` event from overwriting edits already made.
        /// </summary>
        private bool _wczytano;

        /// <summary>Pola liczbowe do zwalidowania i przepisania do modelu.</summary>
        private readonly PoleLiczbowe[] _pola;

        public OgolneView()
        {
            InitializeComponent();

            runKatalogDanych.Text = UstawieniaGlobalne.FolderUstawienUI;

            // The order matters: `buttonZapisz_Click` reads entries 1 and 2 as the slow and
            // very-slow thresholds.
            _pola = new[]
            {
                new PoleLiczbowe
                {
                    // `Odczytaj` enforces the `Min`/`Max` range of each entry, and the error
                    // message shows it.
                    Pole = textBoxLimitCzasu, Min = 10, Max = 3600, Nazwa = "Limit czasu zapytania (s)",
                    Odczyt = p => p.Analiza_LimitCzasuSek,
                    Zapis = (p, v) => p.Analiza_LimitCzasuSek = v
                },
new PoleLiczbowe
                {
                    Pole = textBoxProgWolny, Min = 1, Max = 3650, Nazwa = "Próg „wolno rotujący” (dni)",
                    Odczyt = p => p.Analiza_ProgWolnyDni,
                    Zapis = (p, v) => p.Analiza_ProgWolnyDni = v
                },
                new PoleLiczbowe
                {
                    Pole = textBoxProgBardzoWolny, Min = 2, Max = 7300, Nazwa = "Próg „bardzo wolno rotujący” (dni)",
                    Odczyt = p => p.Analiza_ProgBardzoWolnyDni,
                    Zapis = (p, v) => p.Analiza_ProgBardzoWolnyDni = v
                },
                new PoleLiczbowe
                {
                    Pole = textBoxBufor, Min = 0, Max = 365, Nazwa = "Zapas bezpieczeństwa (dni)",
                    Odczyt = p => p.MinOpt_BuforDni,
                    Zapis = (p, v) => p.MinOpt_BuforDni = v
                },
                new PoleLiczbowe
                {
                    Pole = textBoxCzasDostawy, Min = 1, Max = 365, Nazwa = "Czas dostawy, gdy brak w kartotece (dni)",
                    Odczyt = p => p.MinOpt_CzasDostawyDomyslnyDni,
                    Zapis = (p, v) => p.MinOpt_CzasDostawyDomyslnyDni = v
                }
            };

            // `Loaded` can fire again, for example when the tab is shown again, so the fields are
            // filled from the profile only the first time.
            Loaded += (s, e) =>
            {
                if (!_wczytano)
                {
                    PrzeladujZProfilu();
                }
            };
        }

        #region Wczytywanie i zapis

        /// <summary>Przepisuje bieżące ustawienia z <see cref="UIManager"/> do pól.</summary>
        public void PrzeladujZProfilu()
        {
            foreach (var p in _pola)
            {
                // Invariant culture, so the text round-trips through `Odczytaj`, which also parses
                // with the invariant culture.
                p.Pole.Text = p.Odczyt(Aktywny).ToString(CultureInfo.InvariantCulture);
            }

            checkBoxZaokraglaj.IsChecked = Aktywny.MinOpt_ZaokraglajWGore;
            _wczytano = true;
        }

        /// <summary>Przepisuje pola do aktywnego profilu.</summary>
        public void ZapiszDoModelu()
        {
            if (!_wczytano)
            {
                return;
            }

            // Fields that fail to parse or fall outside their range are skipped, so the profile
            // keeps its earlier value for them.
            foreach (var p in _pola)
            {
                if (Odczytaj(p, out var wartosc))
                {
                    p.Zapis(Aktywny, wartosc);
                }
            }

            Aktywny.MinOpt_ZaokraglajWGore = checkBoxZaokraglaj.IsChecked == true;
            // Normalizes what was written; for example, it raises a very-slow threshold that is
            // not above the slow one.
            Aktywny.UzupelnijBraki();
        }

        private static bool Odczytaj(PoleLiczbowe p, out int wartosc)
        {
            // Whitespace is trimmed and a sign is accepted. "1,5" fails to parse. "-3" parses but
            // fails the minimum of every field.
            return int.TryParse(p.Pole.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out wartosc)
                   && wartosc >= p.Min && wartosc <= p.Max;
        }

        private void buttonZapisz_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in _pola)
            {
                if (!Odczytaj(p, out _))
                {
                    MessageBox.Show("Pole „" + p.Nazwa + "” musi zawierać liczbę całkowitą z zakresu " + p.Min + "-" + p.Max + ".", "Nieprawidłowa wartość", MessageBoxButton.OK, MessageBoxImage.Warning);
                    p.Pole.Focus();
                    return;
                }
            }

            // Both entries passed the loop above, so these values are valid and within their
            // ranges.
            Odczytaj(_pola[1], out var wolny);
            Odczytaj(_pola[2], out var bardzoWolny);
            // Same rule as in `UzupelnijBraki`, but shown to the user instead of being corrected
            // silently. Example: 180 and 180 is rejected.
            if (bardzoWolny <= wolny)
            {
                MessageBox.Show("Próg „bardzo wolno rotujący” musi być większy niż próg „wolno rotujący”.", "Nieprawidłowa wartość", MessageBoxButton.OK, MessageBoxImage.Warning);
                textBoxProgBardzoWolny.Focus();
                return;
            }

            try
            {
                ZapiszDoModelu();
                bool zapisano = UIManager.Zapisz();
                // Raised whether or not the file write succeeded, because the in-memory profile
                // has already changed.
                UstawieniaZapisane?.Invoke();
                if (zapisano)
                    MessageBox.Show("Ustawienia zostały zapisane.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Nie udało się zapisać ustawień. Szczegóły zapisano w logu (O programie, Katalog logów).", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Catches the exceptions `UIManager.Zapisz` does not handle itself, such as non-IO
                // errors from the serializer.
                MessageBox.Show("Błąd podczas zapisywania ustawień:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Zgłaszane po zapisaniu ustawień tej karty.</summary>
        public event Action UstawieniaZapisane;

        /// <summary>
        /// Read again on each use, so after `Wczytaj` replaces `Ustawienia` the view works on the
        /// new active profile.
        /// </summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        #endregion

        #region Katalogi

        private void hyperlinkKatalogDanych_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.FolderUstawienUI);
        }

        private void hyperlinkKatalogLogow_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.SciezkaLogow);
        }

        /// <summary>
        /// A failure to create the folder is ignored; the folder is still passed to
        /// `FunkcjeUI.OtworzAdres`.
        /// </summary>
        private static void OtworzKatalog(string sciezka)
        {
            try
            {
                Directory.CreateDirectory(sciezka);
            }
            catch
            {
            }

            FunkcjeUI.OtworzAdres(sciezka);
        }

        #endregion

        /// <summary>
        /// One row of the field table: the text box, its allowed range, the label used in messages,
        /// and delegates that read and write the matching profile property.
        /// </summary>
        private sealed class PoleLiczbowe
        {
            public TextBox Pole;
            public int Min;
            public int Max;
            public string Nazwa;
            public Func<Profil, int> Odczyt;
            public Action<Profil, int> Zapis;
        }
    }
}
