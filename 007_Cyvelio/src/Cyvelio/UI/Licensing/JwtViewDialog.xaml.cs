/*
 * Shows the result of checking a token in a modal window: a green or red banner, a two-column grid
 * of claims, and an optional indented raw JSON payload. The constructor builds the window, fills
 * it through Populate, and then sets the buttons by mode. Populate passes each claim to AddRow,
 * which adds a grid row only when the value is non-empty; time claims are first turned into
 * local-time text. The OK and Cancel handlers set DialogResult to true or false and close the
 * window.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvelio.Licensing.CyvelioJwt;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace Cyvelio.UI.Licensing;

/// <summary>
/// Lets the administrator check a token. Both modes show the valid/invalid banner and the claims.
/// <see cref="Mode.BrowseValidate"/> shows OK/Cancel, and OK is enabled only when the token verifies.
/// <see cref="Mode.View"/> shows OK only, always enabled.
/// </summary>
public partial class JwtViewDialog : Window
{
    public enum Mode
    {
        /// <summary>Check a token the user picked.</summary>
        BrowseValidate,
        /// <summary>View the current token's claims.</summary>
        View
    }

    /// <param name="rawPayloadJson">
    /// Optional JSON to show in the collapsed raw payload section.
    /// </param>
    public JwtViewDialog(VerificationResult result, Mode mode, string rawPayloadJson = null)
    {
        // The named elements used by Populate exist only after InitializeComponent, so this order
        // is required.
        InitializeComponent();
        Populate(result, rawPayloadJson);

        // View is informational; BrowseValidate presents Cancel so the user can back out and pick
        // a different token.
        CancelButton.Visibility = mode == Mode.BrowseValidate ? Visibility.Visible : Visibility.Collapsed;
        // In BrowseValidate an invalid token leaves OK disabled, so a true DialogResult in that
        // mode means the token verified.
        OkButton.IsEnabled = mode == Mode.View || result.IsValid;
    }

    private void Populate(VerificationResult result, string rawPayloadJson)
    {
        if (result.IsValid)
        {
            Banner.Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
            BannerText.Foreground = Brushes.White;
            BannerText.Text = "VALID TOKEN";
        }
        else
        {
            Banner.Background = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            BannerText.Foreground = Brushes.White;
            BannerText.Text = "INVALID TOKEN: " + result.FailureReason;
        }

        var c = result.Claims;
        // Returning here also skips the raw payload, so a malformed token shows only the banner
        // and this one row.
        if (c == null)
        {
            AddRow("Claims", "Could not decode — token is malformed.");
            return;
        }

        AddRow("Client ID (sub)", c.Sub);
        AddRow("Client name", c.ClientName);
        // Audience and MachineId get placeholder text so their rows still appear when the claim is
        // absent; other empty claims are dropped by AddRow.
        AddRow("Audience", c.Audience ?? "(any)");
        AddRow("Issuer", c.Issuer);
        AddRow("Machine ID", c.MachineId ?? "(any machine)");
        AddRow("Token ID (jti)", c.Jti);
        AddRow("Issued at", FormatTime(c.IssuedAt));
        AddRow("Expires at", FormatExpiry(c.Expiry));
        AddRow("Not before", FormatTime(c.NotBefore));

        foreach (var kv in c.CustomClaims)
        {
            AddRow(kv.Key, kv.Value);
        }

        if (!string.IsNullOrEmpty(rawPayloadJson))
        {
            RawPayloadText.Text = PrettyPrint(rawPayloadJson);
        }
    }

    private void AddRow(string label, string value)
    {
        // Null or empty values add no row, so absent optional claims disappear from the grid.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // The row count before the add is the new row's index. For example, with three rows
        // present, both text blocks go into row 3.
        int row = ClaimsGrid.RowDefinitions.Count;
        ClaimsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lbl = new TextBlock
        {
            Text = label,
            Style = (Style)Application.Current.TryFindResource("Esri_TextBlockRegular"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 8, 2)
        };
        Grid.SetRow(lbl, row);
        Grid.SetColumn(lbl, 0);
        ClaimsGrid.Children.Add(lbl);

        var val = new TextBlock
        {
            Text = value,
            Style = (Style)Application.Current.TryFindResource("Esri_TextBlockRegular"),
            Margin = new Thickness(0, 2, 0, 2),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(val, row);
        Grid.SetColumn(val, 1);
        ClaimsGrid.Children.Add(val);
    }

    private static string FormatTime(DateTimeOffset? t)
    {
        return t?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
    }

    private static string FormatExpiry(DateTimeOffset? t)
    {
        if (t == null)
        {
            return string.Empty;
        }

        var delta = t.Value - DateTimeOffset.UtcNow;
        // The first matching unit wins and the value is truncated. For example, 30 hours gives
        // 1.25 days and "1 days remaining", 90 minutes gives "1 hours remaining", and a past
        // expiry gives "EXPIRED".
        string remaining =
            delta.TotalSeconds < 0 ? "EXPIRED" :
            delta.TotalDays >= 1 ? $"{(int)delta.TotalDays} days remaining" :
            delta.TotalHours >= 1 ? $"{(int)delta.TotalHours} hours remaining" :
            $"{(int)delta.TotalMinutes} minutes remaining";

        return $"{t.Value.LocalDateTime:yyyy-MM-dd HH:mm:ss}  ({remaining})";
    }

    private static string PrettyPrint(string json)
    {
        try
        {
            // Parsing and then re-serializing changes only the indentation, not the content.
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            // Text that fails to parse is shown exactly as given instead of failing the dialog.
            return json;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
