/*
 * Code-behind for a settings window that mirrors a shared BridgeModel in both directions. Render
 * copies model.Settings and the source status into the controls; it runs once on construction and
 * again on each model PropertyChanged. Control handlers push edits back through Update, which
 * applies a record copy through model.UpdateAsync. Render's assignments raise the same change
 * events as user edits, so the rendering flag turns Update into a no-op while a render is in
 * progress. Text and password fields are saved by their Commit handlers rather than on every
 * keystroke, and pairing goes through model.PairAsync.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bridge.Core;
using Microsoft.Win32;
using Key = System.Windows.Input.Key;
using TextBox = System.Windows.Controls.TextBox;

namespace Bridge.Windows;

public partial class SettingsWindow : Window
{
    private readonly BridgeModel model;
    private bool rendering;

    internal SettingsWindow(BridgeModel model)
    {
        this.model = model;
        InitializeComponent();
        DecksBox.ItemsSource = SettingsRules.DeckChoices;
        foreach (var (label, source) in WindowWords.SourceChoices)
            SourceBox.Items.Add(new ComboBoxItem { Content = label, Tag = source });
        void changed(object? _, System.ComponentModel.PropertyChangedEventArgs __) => Render();
        model.PropertyChanged += changed;
        // Unsubscribing on close stops the model's event from holding this window and rendering
        // into it after it has gone.
        Closed += (_, _) => model.PropertyChanged -= changed;
        Render();
    }

    public void Open(int tab, bool askForCode)
    {
        Tabs.SelectedIndex = tab;
        Activate();
        // Focus is queued on the dispatcher so it is applied after the tab switch and activation
        // have been processed.
        if (askForCode) Dispatcher.BeginInvoke(() => Keyboard.Focus(Code));
    }

    private void Render()
    {
        rendering = true;
        var settings = model.Settings;
        // An empty key means unpaired; a paired computer with no name from the server is shown
        // under a generic label.
        var paired = settings.Key.Length > 0;
        PairedAs.Text = paired ? (settings.PairedAs.Length > 0 ? settings.PairedAs : "This computer") : "Not yet";
        PairedAs.Foreground = (System.Windows.Media.Brush)FindResource(paired ? "SystemFillColorSuccessBrush" : "TextFillColorSecondaryBrush");
        PairLabel.Text = paired ? "Pair again with code" : "Pair with code";

        var choices = SettingsRules.CountChoices(settings.CountAfter);
        // The count list is replaced only when its contents differ, so an equal list does not
        // reset the selection and raise a change event on every render.
        if (!ReferenceEquals(CountAfter.ItemsSource, choices) &&
            (CountAfter.ItemsSource is not IReadOnlyList<int> shown || !shown.SequenceEqual(choices)))
            CountAfter.ItemsSource = choices;
        CountAfter.SelectedItem = settings.CountAfter;
        StartWithWindows.IsChecked = settings.StartWithWindows;

        // Focused fields are left alone, so a render triggered mid-edit does not overwrite what
        // the user is typing.
        if (!Port.IsKeyboardFocused) Port.Text = settings.VdjPort.ToString(CultureInfo.InvariantCulture);
        if (!Password.IsKeyboardFocused && Password.Password != settings.VdjPassword)
            Password.Password = settings.VdjPassword;
        DecksBox.SelectedItem = settings.Decks;
        SourceBox.SelectedItem = SourceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(c => (Source)c.Tag == settings.Source);
        VdjPanel.Visibility = settings.Source == Source.Vdj ? Visibility.Visible : Visibility.Collapsed;
        SourceNote.Text = WindowWords.SourceNote(settings.Source);
        var status = model.Status.Source;
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource(Sources.Tone(status) switch
        {
            Tone.Good => "SystemFillColorSuccessBrush",
            Tone.Caution => "SystemFillColorCautionBrush",
            _ => "TextFillColorTertiaryBrush",
        });
        StatusText.Text = Sources.ShortStatus(settings.Source, status, settings.IsComplete);

        Advanced.IsChecked = settings.Advanced;
        Server.IsEnabled = settings.Advanced;
        // The default server is shown as an empty box, matching Server_Commit, which turns an
        // empty box back into the default.
        if (!Server.IsKeyboardFocused) Server.Text = settings.ServerUrl == BridgeSettings.DefaultServer ? "" : settings.ServerUrl;
        if (!KeyBox.IsKeyboardFocused && KeyBox.Password != settings.Key) KeyBox.Password = settings.Key;
        rendering = false;
    }

    private Task Update(Func<BridgeSettings, BridgeSettings> change) => rendering ? Task.CompletedTask : model.UpdateAsync(change);

    private async Task PairWithCode()
    {
        PairResult.Visibility = Visibility.Visible;
        var code = Pairing.Code(Code.Text);
        // Pairing.Code returns null for input it cannot read as a code, and no request is sent in
        // that case.
        if (code is null) { PairResult.Text = "A code has eight letters and digits, as K7M2 QDXY."; return; }
        // The button stays disabled until the attempt finishes, whether it succeeds or throws, so
        // it cannot start a second pairing while one runs.
        Pair.IsEnabled = false;
        PairResult.Text = "Pairing…";
        try
        {
            var (title, body) = WindowWords.Paired(await model.PairAsync(code), model.Settings);
            PairResult.Text = $"{title}. {body}";
            Code.Clear();
        }
        catch (Exception error)
        {
            PairResult.Text = Pairing.Message(error);
        }
        finally { Pair.IsEnabled = true; }
    }

    private async void Pair_Click(object sender, RoutedEventArgs e) => await PairWithCode();
    private async void Code_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) await PairWithCode(); }
    /// <summary>
    /// Raising LostFocus on the sender lets Return run whatever commit handler is attached to
    /// leaving that field, without moving focus.
    /// </summary>
    private void Commit_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) ((UIElement)sender).RaiseEvent(new RoutedEventArgs(LostFocusEvent)); }
    private async void CountAfter_Changed(object sender, SelectionChangedEventArgs e) { if (CountAfter.SelectedItem is int seconds) await Update(s => s with { CountAfter = seconds }); }
    private async void StartWithWindows_Click(object sender, RoutedEventArgs e) => await Update(settings => settings with { StartWithWindows = StartWithWindows.IsChecked == true });

    private async void Port_Commit(object sender, RoutedEventArgs e)
    {
        // Unparsable or out-of-range input, such as 70000 or abc, restores the stored port instead
        // of saving anything.
        if (int.TryParse(Port.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535)
            await Update(s => s with { VdjPort = port });
        else Port.Text = model.Settings.VdjPort.ToString(CultureInfo.InvariantCulture);
    }

    private async void Password_Commit(object sender, RoutedEventArgs e) => await Update(s => s with { VdjPassword = Password.Password });
    private async void Source_Changed(object sender, SelectionChangedEventArgs e) { if (SourceBox.SelectedItem is ComboBoxItem { Tag: Source source }) await Update(s => s with { Source = source }); }
    private async void Decks_Changed(object sender, SelectionChangedEventArgs e) { if (DecksBox.SelectedItem is int decks) await Update(s => s with { Decks = decks }); }
    private async void Advanced_Click(object sender, RoutedEventArgs e) => await Update(s => s with { Advanced = Advanced.IsChecked == true });

    private async void Server_Commit(object sender, RoutedEventArgs e)
    {
        var server = Server.Text.Trim();
        await Update(s => s with { ServerUrl = server.Length == 0 ? BridgeSettings.DefaultServer : server });
    }

    private async void Key_Commit(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Password.Trim();
        // A changed key makes the old pairing name meaningless, so PairedAs is cleared with it; an
        // unchanged key saves nothing.
        if (key != model.Settings.Key) await Update(s => s with { Key = key, PairedAs = "" });
    }
}
