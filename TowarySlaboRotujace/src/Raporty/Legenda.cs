/*
 * Builds a clickable chart legend in a WPF panel for LiveCharts series, with one button per series
 * shown in the legend, each holding a colour swatch and the series name. Clicking a button toggles
 * the series visibility and, when a set of hidden names is passed, records the change there.
 * Zbuduj applies that set again on every rebuild, so hidden series stay hidden after the chart is
 * refreshed. Swatch colours are read from the series' SkiaSharp paint and converted to WPF
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
namespace TowarySlaboRotujace.Raporty
{
	public static class Legenda
	{
		private static readonly Brush KolorTekstu = new SolidColorBrush(Color.FromRgb(70, 70, 70));
		/// <summary>Przebudowuje panel opisami widocznych serii.</summary>
		/// <param name="ukryte">Opcjonalny zbiór nazw serii, które użytkownik schował - zostanie zaktualizowany przy klikaniu i użyty do odtworzenia ukrycia po odświeżeniu.</param>
		public static void Zbuduj(Panel panel, IEnumerable<ISeries> serie, ISet<string> ukryte = null)
		{
			// Clearing first makes repeated calls rebuild the legend rather than append to it; a
			// null series list leaves the panel empty.
			panel.Children.Clear();
			if (serie == null)
			{
				return;
			}

			// nr counts only series that get a button, so automation IDs stay consecutive
			// (legenda_0, legenda_1, ...) even when some series are skipped.
			int nr = 0;
			foreach (ISeries seria in serie)
			{
				if (!seria.IsVisibleAtLegend)
				{
					continue;
				}

				// This only hides: series missing from the set keep their current visibility, and
				// unnamed series cannot be tracked at all.
				if (ukryte != null && seria.Name != null && ukryte.Contains(seria.Name))
				{
					seria.IsVisible = false;
				}
				panel.Children.Add(Pozycja(seria, nr++, ukryte));
			}
		}
		private static Button Pozycja(ISeries seria, int nr, ISet<string> ukryte)
		{
			Border probka = new Border
			{
				Width = 12,
				Height = 12,
				CornerRadius = new CornerRadius(2),
				Background = new SolidColorBrush(Kolor(seria)),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 5, 0)
			};
			TextBlock etykieta = new TextBlock
			{
				Text = seria.Name,
				FontSize = 11,
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = KolorTekstu
			};
			StackPanel zawartosc = new StackPanel { Orientation = Orientation.Horizontal };
			zawartosc.Children.Add(probka);
			zawartosc.Children.Add(etykieta);

			Button przycisk = new Button
			{
				Content = zawartosc,
				Margin = new Thickness(0, 2, 8, 2),
				Padding = new Thickness(6, 2, 6, 2),
				MinWidth = 0,
				MinHeight = 0,
				BorderThickness = new Thickness(0),
				Background = Brushes.Transparent,
				Cursor = Cursors.Hand,
				ToolTip = "Kliknij, aby ukryć lub pokazać tę serię na wykresie"
			};

			AutomationProperties.SetAutomationId(przycisk, "legenda_" + nr);

			// Restyles the button from the current IsVisible: a hidden series gets a swatch at 25%
			// opacity, grey struck-through text and an accessible name ending in " (ukryta)".
			Action odswiez = delegate
			{
				bool widoczna = seria.IsVisible;
				probka.Opacity = widoczna ? 1 : 0.25;
				etykieta.TextDecorations = widoczna ? null : TextDecorations.Strikethrough;
				etykieta.Foreground = widoczna ? KolorTekstu : Brushes.Gray;
				AutomationProperties.SetName(przycisk, seria.Name + (widoczna ? "" : " (ukryta)"));
			};

			przycisk.Click += delegate
			{
				// Toggling first lets the set update and the restyle below read the new state.
				seria.IsVisible = !seria.IsVisible;
				if (ukryte != null && seria.Name != null)
				{
					if (seria.IsVisible)
					{
						ukryte.Remove(seria.Name);
					}
					else
					{
						ukryte.Add(seria.Name);
					}
				}
				odswiez();
			};

			// The initial call gives a series hidden by Zbuduj its hidden look before the user
			// clicks anything.
			odswiez();
			return przycisk;
		}
		// Kolor serii czytany z Fill, a gdy go brak - ze Stroke
		private static Color Kolor(ISeries seria)
		{
			IStrokedAndFilled c = seria as IStrokedAndFilled;
			// Only SolidColorPaint supplies a single colour here, so other paint types, or series
			// that are not IStrokedAndFilled, end up gray.
			SolidColorPaint paint = (c != null ? c.Fill : null) as SolidColorPaint ?? (c != null ? c.Stroke : null) as SolidColorPaint;
			if (paint == null)
			{
				return Colors.Gray;
			}

			SKColor k = paint.Color;
			// Both colour types hold byte channels, so the channels copy across directly, alpha
			// included.
			return Color.FromArgb(k.Alpha, k.Red, k.Green, k.Blue);
		}
	}
}
