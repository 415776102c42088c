/*
 * Code-behind for the info bar. The Z scale and buffer distance text boxes parse their text,
 * normalize it, write it back and commit the number to the InfoBarViewModel in DataContext, on
 * Enter, on focus loss or from step buttons. Three buttons open their context menus below
 * themselves and disable a nearby WebView2 until the menu closes. When DataContext is not an
 * InfoBarViewModel, boxes are still normalized but nothing is committed.
 */
using ArcGIS.Desktop.Core;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Cyvelio.UI;
using Cyvelio.UI.Tools;

using System.Windows;
using System.Windows.Input;

namespace Cyvelio
{
    public partial class InfoBar : UserControl
    {
		/// <summary>
		/// ZScaleStep doubles as the parse fallback, so an empty or unparseable Z scale box becomes
		/// 0.5.
		/// </summary>
		private const double ZScaleStep = 0.5;
		private const double ZScaleMinimum = 0.5;
		private const double BufDistStep = 10.0;
		private const double BufDistMinimum = 0.0;
		
        public InfoBar()
        {
            InitializeComponent();
        }

		private InfoBarViewModel ViewModel => DataContext as InfoBarViewModel;

		// --- Z Scale control handlers ---

		private void ZScaleTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Commits even when the value is unchanged. For example, "0.2" is clamped to 0.5
				// and "abc" falls back to 0.5.
				double value = ParseDouble(zScaleTextBox.Text, ZScaleStep);
				if (value < ZScaleMinimum)
					value = ZScaleMinimum;
				zScaleTextBox.Text = value.ToString();
				ViewModel?.CommitZScale(value);
			}
		}

		private void ZScaleTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			double value = ParseDouble(zScaleTextBox.Text, ZScaleStep);
			if (value < ZScaleMinimum)
				value = ZScaleMinimum;
			zScaleTextBox.Text = value.ToString();
			ViewModel?.CommitZScale(value);
		}

		private void ZScaleUp_Click(object sender, RoutedEventArgs e)
		{
			AdjustZScale(ZScaleStep);
		}

		private void ZScaleDown_Click(object sender, RoutedEventArgs e)
		{
			AdjustZScale(-ZScaleStep);
		}

		private void AdjustZScale(double delta)
		{
			// Steps from the box's current text. "1" + 0.5 gives 1.5, while "0.5" − 0.5 gives 0,
			// which is clamped back to 0.5.
			double value = ParseDouble(zScaleTextBox.Text, ZScaleStep) + delta;
			if (value < ZScaleMinimum)
				value = ZScaleMinimum;

			string text = value.ToString();
			// At the minimum the text is unchanged, so no redundant commit is sent.
			if (text != zScaleTextBox.Text)
			{
				zScaleTextBox.Text = text;
				ViewModel?.CommitZScale(value);
			}
		}

		// --- Buffer Distance control handlers ---

		private void BufDistTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Typed distances are not clamped here. Only the step buttons enforce
				// BufDistMinimum.
				double value = ParseDouble(bufDistTextBox.Text, BufDistMinimum);
				bufDistTextBox.Text = value.ToString();
				ViewModel?.CommitBufferDistance(value);
			}
		}

		private void BufDistTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			double value = ParseDouble(bufDistTextBox.Text, BufDistMinimum);
			bufDistTextBox.Text = value.ToString();
			ViewModel?.CommitBufferDistance(value);
		}

		private void BufDistUp_Click(object sender, RoutedEventArgs e)
		{
			AdjustBufDist(BufDistStep);
		}

		private void BufDistDown_Click(object sender, RoutedEventArgs e)
		{
			AdjustBufDist(-BufDistStep);
		}

		private void AdjustBufDist(double delta)
		{
			// "25" − 10 gives 15, while "5" − 10 gives −5, which is clamped to 0.
			double value = ParseDouble(bufDistTextBox.Text, BufDistMinimum) + delta;
			if (value < BufDistMinimum)
				value = BufDistMinimum;

			string text = value.ToString();
			if (text != bufDistTextBox.Text)
			{
				bufDistTextBox.Text = text;
				ViewModel?.CommitBufferDistance(value);
			}
		}

		// --- Button click handlers ---

		private void NewWindowButton_Click(object sender, RoutedEventArgs e)
		{
			OpenContextMenuWithWebViewSuppressed((Button)sender);
		}

		private void TileWindowsButton_Click(object sender, RoutedEventArgs e)
		{
			OpenContextMenuWithWebViewSuppressed((Button)sender);
		}

		private void ZoomToButton_Click(object sender, RoutedEventArgs e)
		{
			OpenContextMenuWithWebViewSuppressed((Button)sender);
		}

		/// <summary>
		/// Opens <paramref name="btn"/>'s ContextMenu with the sibling WebView2's
		/// IsEnabled temporarily set to false, so HWND WebView2 controls don't
		/// paint over the popup. IsEnabled is restored once the menu closes.
		/// </summary>
		private void OpenContextMenuWithWebViewSuppressed(Button btn)
		{
			var menu = btn.ContextMenu;
			menu.PlacementTarget = btn;
			menu.Placement = PlacementMode.Bottom;

			// The WebView2 is looked up on each open, not cached.
			Microsoft.Web.WebView2.Wpf.WebView2 webView = FindSiblingWebView2();
			if (webView != null)
				webView.IsEnabled = false;

			// Declared null first so the lambda can unsubscribe itself. Each open attaches exactly
			// one Closed handler, so repeated opens don't stack restores.
			RoutedEventHandler restore = null;
			restore = (s, args) =>
			{
				menu.Closed -= restore;
				if (webView != null)
					webView.IsEnabled = true;
			};
			menu.Closed += restore;
			menu.IsOpen = true;
			
		}

		private Microsoft.Web.WebView2.Wpf.WebView2 FindSiblingWebView2()
		{
			// Walks up the ancestors, scanning only each one's direct children. The nearest level
			// holding a WebView2 wins, and null is returned if none is found.
			DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
			while (parent != null)
			{
				int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
				for (int i = 0; i < childCount; i++)
				{
					if (System.Windows.Media.VisualTreeHelper.GetChild(parent, i) is Microsoft.Web.WebView2.Wpf.WebView2 wv)
						return wv;
				}
				parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
			}
			return null;
		}

		/// <summary>
		/// Parses a string to double, returning the fallback value if parsing fails.
		/// </summary>
		private static double ParseDouble(string text, double fallback)
		{
			if (string.IsNullOrWhiteSpace(text))
				return fallback;
			double value;
			// TryParse and ToString both use the current culture, so text written back reparses
			// consistently.
			if (double.TryParse(text, out value))
				return value;
			return fallback;
		}
    }
}
