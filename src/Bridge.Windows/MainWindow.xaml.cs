/*
 * Draws the whole app state into a single window that redraws from the model whenever the model
 * reports a change or the window becomes visible. When settings are not complete it shows a
 * two-step setup panel; once they are, it shows a running panel with the gig title, a QR picture
 * of the player's link, the source's decks and recently sent songs. The wording and tones come
 * from Sources and WindowWords. Buttons forward to the model, the App or a single reused settings
 * window. The setup panel can also pair directly: it checks the typed code, awaits the model and
 * reports the outcome in place.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bridge.Core;
using QRCoder;

namespace Bridge.Windows;

/// <summary>The window is just paint. Every decision — what the page needs, which
/// sentence goes where, how colours read — lives in Core and is shared with anything
/// else that grows up, so what a player first sees can say nothing this doesn't mean.</summary>
public partial class MainWindow : Window
{
    private readonly BridgeModel model;
    private SettingsWindow? settings;
    /// <summary>
    /// Holds null while there is no gig, so the picture is cleared only once when a gig goes away.
    /// </summary>
    private Uri? qrFor; // so the picture is remade only when the gig changes

    internal MainWindow(BridgeModel model)
    {
        this.model = model;
        InitializeComponent();
        // Changes that arrive while hidden are skipped; the next handler redraws on show, so
        // nothing shown is ever stale. It also fires on hide, where the IsVisible check stops a
        // useless redraw.
        model.PropertyChanged += (_, _) => { if (IsVisible) Render(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) Render(); };
        // Draws once now, so the controls hold real content before any change arrives.
        Render();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling the close keeps this instance and its model subscription alive; showing it
        // again reuses the same window.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// FindResource throws when the key is not in scope, so every key used here must exist in the
    /// app's resources.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);
    /// <summary>
    /// Any tone other than Good or Caution, including values added later, falls back to the muted
    /// tertiary colour.
    /// </summary>
    private Brush ToneBrush(Tone tone) => tone switch
    {
        Tone.Good => Brush("SystemFillColorSuccessBrush"),
        Tone.Caution => Brush("SystemFillColorCautionBrush"),
        _ => Brush("TextFillColorTertiaryBrush"),
    };

    /// <summary>Draw the window for what the model now holds.</summary>
    private void Render()
    {
        var s = model.Settings;
        var status = model.Status;
        var paired = s.IsComplete;
        Setup.Visibility = paired ? Visibility.Collapsed : Visibility.Visible;
        Running.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        // The early return leaves the running panel's controls as they were, which is harmless
        // because that panel is collapsed.
        if (!paired)
        {
            RenderSetup(s);
            return;
        }

        LiveDot.Fill = status.IsLive ? Brush("AccentFillColorDefaultBrush") : Brush("TextFillColorTertiaryBrush");
        GigTitle.Text = status.GigTitle;
        GigLine.Text = status.GigLine;
        Sharing.IsChecked = status.Sharing;

        // The player's link and picture are only there once a gig exists to put them on.
        var gig = status.Gig;
        GigButtons.Visibility = QrBox.Visibility = gig == null ? Visibility.Collapsed : Visibility.Visible;
        Sharing.Visibility = gig == null ? Visibility.Collapsed : Visibility.Visible;
        // Uri's equality compares values, so the same gig link skips the QR rebuild; a gig ending
        // sets both qrFor and the picture to null.
        if (gig?.Url != qrFor)
        {
            qrFor = gig?.Url;
            Qr.Data = gig == null ? null : QrGeometry(gig.Url.AbsoluteUri);
        }

        DecksHeading.Text = Sources.DecksHeading(s.Source);
        SourceDot.Fill = ToneBrush(Sources.Tone(status.Source));
        SourceLine.Text = Sources.StatusLine(s.Source, status.Source, paired, status.Program);

        // The deck number is printed only for sources that number their decks, in invariant
        // culture so deck 2 always reads "2". ToList hands the list a fresh collection on every
        // render.
        Decks.ItemsSource = status.Decks.Select(d => new DeckView(
            Sources.NumbersDecks(s.Source) ? d.Deck.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            d.Title, d.Details,
            d.OnAir ? "On air" : Sources.OffAir(s.Source),
            d.OnAir ? Brush("AccentTextFillColorPrimaryBrush") : Brush("TextFillColorSecondaryBrush"))).ToList();
        // The empty-deck wording differs when the source is idle.
        NoDecks.Text = Sources.NoDecks(s.Source, status.Source == SourceState.idle);
        NoDecks.Visibility = status.Decks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShareNote.Text = Sources.ShareNote(s.Source, s.CountAfter);

        Recent.ItemsSource = status.Recent.Select(p =>
        {
            var (label, tone) = WindowWords.Badge(p.Status);
            // Empty parts drop out of the join, e.g. artist "A", time "9:41 PM" and no refusal
            // give "A · 9:41 PM"; "t" is the local culture's short time.
            var when = string.Join(" · ", new[] { p.Event.Artist, p.Event.PlayedAt.ToLocalTime().ToString("t"), p.Refusal }
                .Where(t => !string.IsNullOrEmpty(t)));
            return new SentView(p.Event.Title, when, label, ToneBrush(tone));
        }).ToList();
        NothingSent.Visibility = status.Recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SongButtons.Visibility = status.Recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderSetup(BridgeSettings s)
    {
        // Only the first two steps are read. Step 1's body collapses and its badge shows a tick
        // once it is done. Step 2's open button appears only after that.
        var steps = WindowWords.SetupSteps(s);
        Step1Title.Text = steps[0].Title;
        Step1Hint.Text = steps[0].Hint;
        Step1Body.Visibility = steps[0].Done ? Visibility.Collapsed : Visibility.Visible;
        Step1Mark.Text = steps[0].Done ? "✓" : "1";
        Step1Badge.Background = steps[0].Done ? Brush("AccentFillColorDefaultBrush") : Brush("ControlFillColorSecondaryBrush");
        Step1Mark.Foreground = steps[0].Done ? Brush("TextOnAccentFillColorPrimaryBrush") : Brush("TextFillColorPrimaryBrush");

        Step2Title.Text = steps[1].Title;
        Step2Hint.Text = steps[1].Hint;
        Step2Open.Visibility = steps[0].Done ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The player's link as a picture you can point a phone at, drawn from the
    /// code's own modules rather than a bitmap.</summary>
    private static Geometry QrGeometry(string text)
    {
        // Error-correction level M lets the code still scan with part of it damaged or hidden.
        using var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var figure = new StreamGeometry();
        using (var context = figure.Open())
        {
            // Each dark module becomes one closed, filled unit square, so row 3, column 5 fills
            // from (5,3) to (6,4). The geometry is therefore measured in modules, not pixels.
            for (var row = 0; row < data.ModuleMatrix.Count; row++)
                for (var col = 0; col < data.ModuleMatrix[row].Count; col++)
                    if (data.ModuleMatrix[row][col])
                    {
                        context.BeginFigure(new Point(col, row), true, true);
                        context.PolyLineTo([new Point(col + 1, row), new Point(col + 1, row + 1), new Point(col, row + 1)], false, false);
                    }
        }
        // A frozen geometry cannot change, which lets WPF skip change tracking for it.
        figure.Freeze();
        return figure;
    }

    /// <summary>Pair from the window that is already open, so the setup code is no detour.</summary>
    private async Task PairFromSetup()
    {
        SetupPairResult.Visibility = Visibility.Visible;
        // An unreadable code yields nothing and stops here, before the button is disabled or the
        // model is called.
        if (Pairing.Code(SetupCode.Text) is not { } code)
        {
            SetupPairResult.Text = "A code has eight letters and digits, as K7M2 QDXY.";
            return;
        }
        // The button stays off while the pairing awaits; the finally block turns it back on even
        // when pairing throws.
        SetupPair.IsEnabled = false;
        SetupPairResult.Text = "Pairing…";
        try
        {
            var result = await model.PairAsync(code);
            SetupPairResult.Text = WindowWords.Paired(result, model.Settings).Text;
            // The box is cleared only on success, so after a failure the typed code stays there to
            // correct.
            SetupCode.Clear();
        }
        catch (Exception err)
        {
            SetupPairResult.Text = Pairing.Message(err);
        }
        finally
        {
            SetupPair.IsEnabled = true;
        }
    }

    private async void SetupPair_Click(object sender, RoutedEventArgs e) => await PairFromSetup();

    private async void SetupCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await PairFromSetup();
    }

    // ─── App bar ────────────────────────────────────────────────────────────

    public void ShowSettings(int tab = 0, bool askForCode = false)
    {
        ((App)Application.Current).ShowWindow();
        // A closed settings window is no longer loaded, so a new one is built; an open one is
        // reused and only switched to the asked tab.
        if (settings == null || !settings.IsLoaded)
        {
            // Owner keeps the settings window tied to this one.
            settings = new SettingsWindow(model) { Owner = this };
            settings.Show();
        }
        settings.Open(tab, askForCode);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Setting the placement target makes a left click open the menu at the More button, as a
        // right click would.
        More.ContextMenu.PlacementTarget = More;
        More.ContextMenu.IsOpen = true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings(0);
    private void OpenSource_Click(object sender, RoutedEventArgs e) => ShowSettings(1);
    private void PairWithCode_Click(object sender, RoutedEventArgs e) => ShowSettings(0, askForCode: true);
    private void OpenPlaylistTools_Click(object sender, RoutedEventArgs e) => model.OpenPlaylistTools();
    private void Help_Click(object sender, RoutedEventArgs e) => model.OpenGuide();
    private void Quit_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit();
    private void DancersPage_Click(object sender, RoutedEventArgs e) => model.OpenDancersPage();

    // ─── While a gig is running ─────────────────────────────────────────────

    private void Screen_Click(object sender, RoutedEventArgs e) => model.OpenScreen();
    /// <summary>
    /// IsChecked is a nullable bool; comparing with true treats an unset state as off.
    /// </summary>
    private void Sharing_Click(object sender, RoutedEventArgs e) => model.SetSharing(Sharing.IsChecked == true);
    private async void Hide_Click(object sender, RoutedEventArgs e) => await model.HideCurrentAsync();
    private async void TakeBack_Click(object sender, RoutedEventArgs e) => await model.UndoLastAsync();

    private async void EndGig_Click(object sender, RoutedEventArgs e)
    {
        var (question, detail) = WindowWords.AskToEnd;
        // The default button is Cancel, so pressing Enter dismisses the box, and the gig ends only
        // on an explicit OK.
        if (MessageBox.Show(this, detail, question, MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) == MessageBoxResult.OK)
            await model.EndGigAsync();
    }
}
