/*
 * A WPF sign-in screen that takes a user through a phone number, a one-time code and, when the
 * account has no name yet, a name step; a staff phone-and-password step is the other way in. A
 * later store-setup form is opened by AskStore. Each step is a panel built once in Build. Show
 * makes exactly one of them visible, and Say writes errors into that step's own error block. Every
 * action checks and sets the shared _busy flag through Busy, so buttons and Enter cannot start a
 * second request while one is awaited. Each successful sign-in path ends in Done, which awaits the
 * SignedIn callback.
 */
namespace ZenroZo.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Items;
using ZenroZo.Application;
using ZenroZo.Infrastructure;
using Reports;

public sealed class LoginView : UserControl {
    readonly PelvolioApi _api;
    /// <summary>
    /// Ticks every half second to refresh the resend countdown. Show starts it only on the Otp step
    /// and stops it elsewhere, and it is also stopped on Unloaded.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Filled by Add during Build, one entry per step. Say and Show look panels and error blocks up
    /// here by the current _step.
    /// </summary>
    readonly Dictionary<Step, (StackPanel Panel, TextBlock Error)> _steps = [];
    /// <summary>
    /// The second argument becomes MaxLength. The code box allows 6 characters, matching the
    /// six-digit check in OnCode and Verify.
    /// </summary>
    readonly TextBox _phone = Box(GridKit.T("login.phone"), 14), _code = Box(GridKit.T("login.otp"), 6),
        _name = Box(GridKit.T("login.name"), 80),
        _staffPhone = Box(GridKit.T("login.staffPhone"), 14),
        _store = Box(GridKit.T("sh.name"), 80), _legal = Box(GridKit.T("sh.legalName"), 120), _city = Box(GridKit.T("sh.city"), 60),
        _pin = Box(GridKit.T("sh.pincode"), 6), _address = Box(GridKit.T("sh.address"), 120),
        _storePhone = Box(GridKit.T("sh.phone"), 14);
    readonly PasswordBox _password = new() { Height = 40, FontSize = 15, MaxLength = 64,
        Padding = new Thickness(10, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox _state = new() { Height = 40, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center },
        _gstType = new() { Height = 40, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBox _gstin = Box(GridKit.T("sh.gstin"), 15), _dl20 = Box(GridKit.T("sh.dl20"), 40),
        _dl21 = Box(GridKit.T("sh.dl21"), 40);
    readonly StackPanel _gstinRow;
    readonly TextBlock _gstinState = Hint(GridKit.T("sh.gstinState"));
    readonly TextBlock _phoneHint = Hint(GridKit.T("login.phoneHint")), _sentTo = Hint(""), _resendIn = Hint("");
    readonly Button _sendOtp, _verify, _saveName, _logIn, _makeStore, _resend;
    Step _step;
    /// <summary>
    /// The number normalised by PelvolioApi.Mobile, stored only after a code request succeeds.
    /// Verify signs in with it, and AskStore uses it to prefill the store phone. The password path
    /// never sets it.
    /// </summary>
    string _mobile = "";
    /// <summary>
    /// UTC moment when resending is allowed. Its default value lies in the past, so the resend link
    /// shows until a code has been requested.
    /// </summary>
    DateTime _resendAt;
    bool _busy;
    /// <summary>
    /// Stays null until AskStore supplies it, and MakeStore does nothing while it is null.
    /// </summary>
    Func<JsonObject, Task>? _makeStoreWith;

    /// <summary>
    /// Awaited by Done after an OTP sign-in with a known name, after the name is saved, and after a
    /// password sign-in.
    /// </summary>
    public Func<Task>? SignedIn { get; set; }

    public LoginView(PelvolioApi api, bool testServer) {
        _api = api;
        AutomationProperties.SetName(_password, GridKit.T("login.password"));
        _sendOtp = Wide(GridKit.Primary("Icon.ArrowRight", GridKit.T("login.sendOtp"), () => RequestOtp()));
        _verify = Wide(GridKit.Primary("Icon.Check", GridKit.T("login.verify"), () => Verify()));
        _saveName = Wide(GridKit.Primary("Icon.Check", GridKit.T("common.continue"), () => KeepName()));
        _logIn = Wide(GridKit.Primary("Icon.KeyRound", GridKit.T("login.logIn"), () => PasswordLogin()));
        _makeStore = Wide(GridKit.Primary("Icon.Store", GridKit.T("sh.make"), () => MakeStore()));
        _resend = Link(GridKit.T("login.resend"), () => RequestOtp());
        // State holds its GSTIN code off to the side so the printed form says the name,
        // but reads a typed GSTIN back to the matching state.
        AutomationProperties.SetName(_state, GridKit.T("sh.state"));
        foreach (var (code, name) in GstRules.States)
            _state.Items.Add(new ComboBoxItem { Content = $"{code} · {name}", Tag = code });

        AutomationProperties.SetName(_gstType, GridKit.T("sh.gst"));
        // Tag holds the value GstType returns. "unregistered" is preselected before the
        // SelectionChanged handler is attached, so the GSTIN row is hidden explicitly below
        // instead.
        foreach (var (value, key) in new[] { ("unregistered", "sh.gstNone"), ("regular", "sh.gstRegular"), ("composition", "sh.gstComposition") })
            _gstType.Items.Add(new ComboBoxItem { Content = GridKit.T(key), Tag = value, IsSelected = value == "unregistered" });

        _gstin.CharacterCasing = CharacterCasing.Upper;
        // No GSTIN means an unregistered store, with no row for one to be typed into.
        _gstinRow = Labelled(GridKit.T("sh.gstin"), _gstin);
        _gstinRow.Children.Add(_gstinState);
        _gstinState.Visibility = _gstinRow.Visibility = Visibility.Collapsed;
        _gstType.SelectionChanged += (_, _) => _gstinRow.Visibility = GstType == "unregistered"
            ? Visibility.Collapsed : Visibility.Visible;
        // When the typed GSTIN yields a state code that matches an item not yet selected, that
        // state is selected and the hint appears. Any other text leaves both alone, and nothing
        // here hides the hint again.
        _gstin.TextChanged += (_, _) => {
            if (StoreForm.StateOf(_gstin.Text) is not {} code || _state.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string?)i.Tag == code) is not {} match || match.IsSelected) return;
            match.IsSelected = true;
            _gstinState.Visibility = Visibility.Visible;
        };
        // Typed characters that are not ASCII digits are swallowed before they reach the pincode
        // box.
        _pin.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        // Verify stays off until OnCode sees six digits.
        _verify.IsEnabled = false;
        _code.TextChanged += (_, _) => OnCode();
        _tick.Tick += (_, _) => ShowResend();
        // Handled at the preview stage, so Enter is caught at this control before the focused box
        // sees it.
        PreviewKeyDown += OnEnter;
        Content = Build(testServer);
        // The first load shows the default Phone step. A later reload reapplies the current step,
        // which restarts the timer that Unloaded stopped.
        Loaded += (_, _) => Show(_step);
        Unloaded += (_, _) => _tick.Stop();
    }

    static TextBox Box(string name, int max) {
        var box = new TextBox { Height = 40, FontSize = 15, MaxLength = max, Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(box, name);
        return box;
    }

    static TextBlock Hint(string text) => new() {
        Text = text, FontSize = 13, Foreground = GridKit.B("Ink2"), TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// Stretch alignment also marks a button as a step's main action: Add searches for it to place
    /// the error text. Wide and Link buttons must therefore keep different alignments.
    /// </summary>
    static Button Wide(Button b) {
        b.HorizontalAlignment = b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        if (b.Content is Border pill) {
            pill.Height = 42;
            pill.CornerRadius = new CornerRadius(21);
            if (pill.Child is FrameworkElement row) row.HorizontalAlignment = HorizontalAlignment.Center;
        }
        b.Margin = new Thickness(0, 16, 0, 0);
        return b;
    }

    /// <summary>
    /// Left alignment keeps links out of Add's search for the main button.
    /// </summary>
    static Button Link(string text, Action go) {
        var b = GridKit.Press(GridKit.Words(text, 13.5, GridKit.B("MedStrong"), FontWeights.SemiBold),
            Brushes.Transparent, null, go, 30, new Thickness(4, 0, 4, 0), text);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    static StackPanel Labelled(string label, FrameworkElement box) {
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(GridKit.Words(label, 13, GridKit.B("Ink"), FontWeights.Medium));
        box.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// The left column holds brand art and text at a 1.1 star width. The right column scrolls a
    /// grid in which every step panel shares one cell, so only visibility decides which step is
    /// seen.
    /// </summary>
    UIElement Build(bool testServer) {
        var wordRow = new StackPanel { Orientation = Orientation.Horizontal };
        wordRow.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/ZenroZo;component/Assets/Brand/zenrozo-mark.png")),
            Width = 40, Height = 40, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        wordRow.Children.Add(GridKit.Words("ZenroZo", 24, GridKit.B("OnMedFull"), FontWeights.Bold));
        var hero = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 440 };
        hero.Children.Add(new Image { Source = Pictures.Art("medicine-jar"), Height = 200, HorizontalAlignment = HorizontalAlignment.Left });
        var tagline = GridKit.Words(GridKit.T("login.tagline"), 26, GridKit.B("OnMedFull"), FontWeights.Bold);
        tagline.TextWrapping = TextWrapping.Wrap; tagline.Margin = new Thickness(0, 26, 0, 0);
        hero.Children.Add(tagline);
        var caption = GridKit.Words(GridKit.T("login.caption"), 15, GridKit.B("OnMedFull"), null);
        caption.Opacity = .8; caption.TextWrapping = TextWrapping.Wrap; caption.Margin = new Thickness(0, 10, 0, 0);
        hero.Children.Add(caption);
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.Children.Add(wordRow);
        Grid.SetRow(hero, 1); panel.Children.Add(hero);
        var foot = GridKit.Words("ZenroZo · Pelvolio", 13, GridKit.B("OnMedFull"), null);
        foot.Opacity = .7;
        Grid.SetRow(foot, 2); panel.Children.Add(foot);
        var brand = new Border { Child = panel, Background = GridKit.B("MedSoft"), Padding = new Thickness(44) };
        // The password link carries whatever phone was typed over to the staff phone box; the
        // matching link on the Password step copies it back.
        Add(Step.Phone, GridKit.T("login.title"), null,
            Labelled(GridKit.T("login.phone"), _phone), _phoneHint, _sendOtp,
            Spaced(Link(GridKit.T("login.usePassword"), () => {
                _staffPhone.Text = _phone.Text; Go(Step.Password);
            }), 14));
        var change = Link(GridKit.T("login.changeNumber"), () => Go(Step.Phone));
        // Countdown and resend link share one grid cell, and ShowResend keeps exactly one of them
        // visible.
        var resendRow = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        resendRow.Children.Add(_resendIn);
        resendRow.Children.Add(_resend);
        var otpParts = new List<UIElement> { Labelled(GridKit.T("login.otp"), _code), _verify, resendRow };
        // The amber note is added only when the constructor was told a test server is in use.
        if (testServer) {
            var note = Hint(GridKit.T("login.devHint")); note.Foreground = GridKit.Amber;
            otpParts.Add(new Border { Child = note, Background = GridKit.B("Paper"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 16, 0, 0) });
        }
        Add(Step.Otp, GridKit.T("login.otp"), _sentTo, [change, .. otpParts]);
        Add(Step.Name, GridKit.T("login.nameTitle"), Hint(GridKit.T("login.nameHint")),
            Labelled(GridKit.T("login.name"), _name), _saveName);
        Add(Step.Password, GridKit.T("login.staffTitle"), Hint(GridKit.T("login.staffHint")),
            Labelled(GridKit.T("login.staffPhone"), _staffPhone),
            Labelled(GridKit.T("login.password"), _password), _logIn,
            Spaced(Link(GridKit.T("login.useOtp"), () => {
                _phone.Text = _staffPhone.Text; Go(Step.Phone);
            }), 14));
        // City and pincode split the row 3:2 with a 12-pixel gap.
        var cityRow = new Grid();
        cityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        cityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        cityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var cityCol = Labelled(GridKit.T("sh.city"), _city); var pinCol = Labelled(GridKit.T("sh.pincode"), _pin);
        Grid.SetColumn(pinCol, 2);
        cityRow.Children.Add(cityCol); cityRow.Children.Add(pinCol);
        Add(Step.Store, GridKit.T("sh.nameTitle"), Hint(GridKit.T("sh.fill")),
            Labelled(GridKit.T("sh.name"), _store), Labelled(GridKit.T("sh.legalName"), _legal),
            Labelled(GridKit.T("sh.state"), _state), cityRow,
            Labelled(GridKit.T("sh.address"), _address), Labelled(GridKit.T("sh.phone"), _storePhone),
            Labelled(GridKit.T("sh.gst"), _gstType), _gstinRow,
            Labelled(GridKit.T("sh.dl20"), _dl20), Labelled(GridKit.T("sh.dl21"), _dl21),
            Spaced(Hint(GridKit.T("sh.later")), 12), _makeStore);
        var content = new Grid { MaxWidth = 384, Margin = new Thickness(40), VerticalAlignment = VerticalAlignment.Center };
        foreach (var (panelOf, _) in _steps.Values) content.Children.Add(panelOf);
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false, Background = GridKit.B("Surface") };
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(brand);
        Grid.SetColumn(scroll, 1); root.Children.Add(scroll);
        TextElement.SetForeground(root, GridKit.B("Ink"));
        return root;
    }

    /// <summary>
    /// Replaces the element's whole margin, including any top margin Wide or Link gave it.
    /// </summary>
    static T2 Spaced<T2>(T2 e, double top) where T2 : FrameworkElement { e.Margin = new Thickness(0, top, 0, 0); return e; }

    /// <summary>
    /// Builds a collapsed panel: title, optional subtitle, the parts in order, and an error block
    /// placed among them.
    /// </summary>
    void Add(Step step, string title, TextBlock? sub, params UIElement[] parts) {
        var panel = new StackPanel { Visibility = Visibility.Collapsed };
        panel.Children.Add(GridKit.Words(title, 24, GridKit.B("Ink"), FontWeights.SemiBold));
        if (sub is not null) panel.Children.Add(sub);
        foreach (var part in parts) panel.Children.Add(part);
        var error = new TextBlock {
            FontSize = 13.5, Foreground = GridKit.B("Danger"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };
        // Beneath the button it spoils the question it answers: report the row, then the action.
        var at = parts.ToList().FindIndex(x => x is Button { HorizontalAlignment: HorizontalAlignment.Stretch });
        // Example for Phone: the parts are [phone row, hint, send button, link], so at is 2. The
        // panel's children are title, phone row, hint and send button, so IndexOf gives 3 and the
        // error sits just above the button. With no stretched button the error goes last.
        panel.Children.Insert(at < 0 ? panel.Children.Count : panel.Children.IndexOf(parts[at]), error);
        // Indexer assignment, so adding a step twice keeps only the later panel and drops the
        // earlier one from lookups.
        _steps[step] = (panel, error);
    }

    /// <summary>
    /// Sets _step before anything else, because Say and OnEnter read it to pick the error block and
    /// the action.
    /// </summary>
    void Show(Step step) {
        _step = step;
        foreach (var (s, (p, _)) in _steps) p.Visibility = s == step ? Visibility.Visible : Visibility.Collapsed;
        if (step == Step.Otp) _tick.Start(); else _tick.Stop();
        ShowResend();
        var first = step switch {
            Step.Otp => (IInputElement)_code,
            Step.Name => _name,
            Step.Password => _staffPhone.Text.Length == 0 ? _staffPhone : _password,
            Step.Store => _store,
            _ => _phone
        };
        // Focus is queued at Input priority instead of set at once, so it runs after the
        // dispatcher has handled the visibility change just made.
        Dispatcher.BeginInvoke(new Func<IInputElement?>(() => Keyboard.Focus(first)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Clears any error first, so a message from one step never shows on the next.
    /// </summary>
    void Go(Step step) { Say(null); Show(step); }

    /// <summary>
    /// Every error block is hidden first. A message then appears only on the current step's block,
    /// so call this after _step is set.
    /// </summary>
    public void Say(string? text) {
        foreach (var (_, (_, error)) in _steps) error.Visibility = Visibility.Collapsed;
        if (text is null) return;
        var (_, box) = _steps[_step];
        box.Text = text; box.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Prefills the store phone only when it is empty and a number is known. For example,
    /// "+919876543210" becomes "9876543210". Buttons are re-enabled before the form is shown.
    /// </summary>
    public void AskStore(Func<JsonObject, Task> make) {
        _makeStoreWith = make;
        if (_storePhone.Text.Length == 0 && _mobile.Length > 0)
            _storePhone.Text = _mobile.StartsWith("+91") ? _mobile[3..] : _mobile;
        Busy(false);
        Go(Step.Store);
    }

    void ShowResend() {
        // Seconds are rounded up. With 29.2 seconds left, the countdown reads 30. At zero or below
        // the link replaces the countdown.
        var wait = (int)Math.Ceiling((_resendAt - DateTime.UtcNow).TotalSeconds);
        _resendIn.Visibility = wait > 0 ? Visibility.Visible : Visibility.Collapsed;
        _resend.Visibility = wait > 0 ? Visibility.Collapsed : Visibility.Visible;
        if (wait > 0) _resendIn.Text = GridKit.T("login.resendIn", ("s", wait));
    }

    // Dims and disables whatever could act, so a request in flight is never repeated.
    void Busy(bool busy) {
        _busy = busy;
        foreach (var b in new[] { _sendOtp, _saveName, _logIn, _makeStore, _resend }) b.IsEnabled = !busy;
        // Even when not busy, Verify needs exactly six characters in the code box.
        _verify.IsEnabled = !busy && _code.Text.Length == 6;
    }

    void OnEnter(object sender, System.Windows.Input.KeyEventArgs e) {
        // Enter counts only from a text or password box. Enter on a combo box or a button passes
        // through untouched.
        if (e.Key != System.Windows.Input.Key.Enter
            || e.OriginalSource is TextBox or PasswordBox == false) return;
        e.Handled = true;
        switch (_step) {
            case Step.Phone: RequestOtp(); break;
            case Step.Otp: Verify(); break;
            case Step.Name: KeepName(); break;
            case Step.Store: MakeStore(); break;
            // Password is the only step left for the default case.
            default: PasswordLogin(); break;
        }
    }

    /// <summary>
    /// A server error with field errors shows the first field's message, and one without shows its
    /// own message. A network failure or timeout shows a generic no-server text.
    /// </summary>
    static string Problem(Exception e) => e is ServerError s
        ? s.Fields is { Count: > 0 } f ? f.Values.First() : s.Message
        : GridKit.T("login.noServer");

    /// <summary>
    /// Only these exceptions are turned into messages. Any other exception escapes the action.
    /// </summary>
    static bool Expected(Exception e) => e is ServerError or System.Net.Http.HttpRequestException
        or TaskCanceledException;

    /// <summary>
    /// Serves both the send button and the resend link.
    /// </summary>
    async Task RequestOtp() {
        if (_busy) return;
        Say(null);
        // PelvolioApi.Mobile returns null for a number it rejects, and nothing is sent then.
        if (PelvolioApi.Mobile(_phone.Text) is not { } phone) { Say(GridKit.T("login.phoneWrong")); return; }
        Busy(true);
        try {
            var wait = await _api.RequestOtp(phone);
            // The wait comes back in seconds from the server. Clearing the code raises OnCode,
            // which disables Verify.
            _mobile = phone; _code.Text = ""; _resendAt = DateTime.UtcNow.AddSeconds(wait);
            _sentTo.Text = GridKit.T("login.otpSentTo", ("phone", Format(phone)));
            Show(Step.Otp);
        }
        catch (Exception e) when (Expected(e)) { Say(Problem(e)); }
        finally { Busy(false); }
    }

    /// <summary>
    /// "+919876543210" becomes "+91 98765 43210". When the local part is not ten digits, the input
    /// is returned unchanged.
    /// </summary>
    public static string Format(string e164) {
        var local = e164.StartsWith("+91", StringComparison.Ordinal) ? e164[3..] : e164;
        return local.Length != 10 ? e164 : $"+91 {local[..5]} {local[5..]}";
    }

    // Digits only, however they were pasted; a six digits in step one logs in there and then.
    void OnCode() {
        // A paste of "12 34-56" becomes "123456". Setting Text raises TextChanged again, so this
        // call returns and the second call does the enabling and verifying.
        var digits = new string(_code.Text.Where(char.IsAsciiDigit).Take(6).ToArray());
        if (digits != _code.Text) { _code.Text = digits; _code.CaretIndex = digits.Length; return; }
        _verify.IsEnabled = !_busy && digits.Length == 6;
        if (digits.Length == 6) Verify();
    }

    /// <summary>
    /// Busy is cleared when the flow moves to Name or fails. On success it stays set until Done's
    /// finally runs.
    /// </summary>
    async Task Verify() {
        var code = _code.Text;
        if (code.Length != 6 || _busy) return;
        Say(null);
        Busy(true);
        try {
            var result = await _api.SignIn(_mobile, code);
            // A blank name on the signed-in account sends the user to the Name step instead of
            // finishing.
            if (string.IsNullOrWhiteSpace(result.Name)) { Busy(false); Go(Step.Name); }
            else await Done();
        }
        catch (Exception e) when (Expected(e)) {
            // Clearing the code re-runs OnCode, which disables Verify until six new digits arrive.
            Busy(false); Say(Problem(e)); _code.Text = "";
            Keyboard.Focus(_code);
        }
    }

    async Task KeepName() {
        var name = _name.Text.Trim();
        if (_busy) return;
        // At least two characters after trimming.
        if (name.Length < 2) { Say(GridKit.T("login.nameShort")); return; }
        Say(null);
        Busy(true);
        try { await _api.SetName(name); await Done(); }
        catch (Exception e) when (Expected(e)) { Busy(false); Say(Problem(e)); }
    }

    async Task PasswordLogin() {
        if (_busy) return;
        Say(null);
        if (PelvolioApi.Mobile(_staffPhone.Text) is not { } phone) { Say(GridKit.T("login.phoneWrong")); return; }
        if (_password.Password.Length == 0) { Say(GridKit.T("login.passwordEmpty")); return; }
        Busy(true);
        // A failed password sign-in also clears the password box.
        try { await _api.PasswordSignIn(phone, _password.Password); await Done(); }
        catch (Exception e) when (Expected(e)) { Busy(false); Say(Problem(e)); _password.Password = ""; }
    }

    /// <summary>
    /// Falls back to "unregistered" when nothing is selected.
    /// </summary>
    string GstType => (_gstType.SelectedItem as ComboBoxItem)?.Tag as string ?? "unregistered";

    // State is shown by name, but the form and the store keep its GSTIN code.
    internal StoreForm Form => new(
        _store.Text, (_state.SelectedItem as ComboBoxItem)?.Tag as string, GstType,
        _gstin.Text, _legal.Text, _city.Text, _pin.Text, _address.Text, _storePhone.Text,
        _dl20.Text, _dl21.Text);

    /// <summary>
    /// The form is checked locally first. The first issue's field decides focus, and any field
    /// without a mapping focuses the store name.
    /// </summary>
    async Task MakeStore() {
        if (_busy || _makeStoreWith is null) return;
        var form = Form;
        if (form.Errors() is { Count: > 0 } issues) {
            var (field, key) = issues.First();
            Say(GridKit.T(key));
            Keyboard.Focus(field switch {
                "stateCode" => _state, "pincode" => _pin, "phone" => _storePhone, "gstin" => _gstin, _ => (IInputElement)_store
            });
            return;
        }
        Say(null);
        Busy(true);
        // Stays busy until the supplied function finishes, and Busy is cleared whether it succeeds
        // or fails.
        try { await _makeStoreWith(form.Body()); }
        catch (Exception e) when (Expected(e)) { Say(Problem(e)); }
        finally { Busy(false); }
    }

    async Task Done() {
        // Busy is cleared even when SignedIn throws, and the exception still propagates to the
        // caller.
        try { if (SignedIn is not null) await SignedIn(); } finally { Busy(false); }
    }

    /// <summary>
    /// Phone is the default value, so a new view starts on the phone step.
    /// </summary>
    enum Step { Phone, Otp, Name, Password, Store }
}
