/*
 * Shows a status window that polls a snapshot provider every 250 ms and redraws two transport
 * cards (Bluetooth and network), a two-column list of found devices, an activity log and a warning
 * bar. The bar appears when both transports are connected at once. Each tick calls UpdateView,
 * which feeds the snapshot to each TransportCard, rebuilds the device rows only when their
 * signature string changes, rewrites the log only when its lines differ, and shows or hides the
 * conflict bar. User actions are passed to the owning tray context: toggles, approve or forget,
 * language, autostart and conflict choice. Closing the window by the user only hides it.
 */
namespace DawControllerBleReceiver;

/// <summary>
/// ステータスウインドウ。
///
/// トランスポート（Bluetooth / ネットワーク）ごとにカードで状態を表示し、
/// その下に見つかった機器の一覧と動作ログを並べる。
/// </summary>
sealed partial class StatusForm : Form
{
    /// <summary>
    /// Called once per refresh tick; every value shown on the cards, log and conflict bar comes
    /// from the returned snapshot.
    /// </summary>
    private readonly Func<StatusSnapshot> _snapshot;
    /// <summary>
    /// The Bluetooth card's checkbox calls this with true as the first argument and the network
    /// card's with false.
    /// </summary>
    private readonly Action<bool, bool> _onToggle;   // (isBle, enabled)
    /// <summary>
    /// Supplies the approved, connected and candidate device names, the language and autostart
    /// settings, and the actions the menus and buttons trigger.
    /// </summary>
    private readonly TrayAppContext _owner;

    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and UpdateView can touch controls
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh;
    private readonly TransportCard _bleCard;
    private readonly TransportCard _netCard;
    private readonly TableLayoutPanel _cards;
    private readonly Panel _conflictBanner;
    private readonly DeviceSection _bleDevs;
    private readonly DeviceSection _netDevs;
    private readonly Label _logToggle;
    private readonly Panel _logPanel;
    private readonly TextBox _logBox;
    /// <summary>
    /// Holds the key, text and button label of every row in both columns joined together; rows are
    /// rebuilt only when a new join differs from this.
    /// </summary>
    private string _devSignature = "";   // 機器リストが変わった時だけ再構築する
    /// <summary>
    /// Starts true to match the log panel, which is visible when the form opens; ToggleLog flips
    /// it.
    /// </summary>
    private bool _logExpanded = true;

    /// <summary>2つの機器欄（折りたたみ可）。左=Bluetooth / 右=ネットワークに対応。</summary>
    private sealed class DeviceSection : Panel
    {
        /// <summary>
        /// Public so the form can fill and resize rows directly; its Visible state always follows
        /// Expanded.
        /// </summary>
        public readonly FlowLayoutPanel List;
        private readonly Label _toggle;
        public bool Expanded { get; private set; }

        /// <summary>
        /// The caller passes true only when no devices are approved yet, so an empty setup opens
        /// with the list showing.
        /// </summary>
        public DeviceSection(bool expanded)
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowOnly;
            // TableLayoutPanel のセル幅いっぱいに広げて、列間の間を残す
            Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Margin = new Padding(8, 0, 8, 0);
            Expanded = expanded;

            // Docked to the top and added before the toggle label, so the later-added label is
            // docked first and sits above the list.
            List = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Dock = DockStyle.Top,
                Visible = expanded,
            };
            _toggle = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.DimGray,
                Cursor = Cursors.Hand,
                Padding = new Padding(2, 4, 0, 0),
            };
            // Flips the list's visibility and then raises ExpandedChanged, so the form can refresh
            // rows that may have gone stale while the list was hidden.
            _toggle.Click += (_, _) =>
            {
                Expanded = !Expanded;
                List.Visible = Expanded;
                UpdateText();
                ExpandedChanged?.Invoke();
            };
            Controls.Add(List);
            Controls.Add(_toggle);
            UpdateText();
        }

        /// <summary>
        /// Raised after every click on the header; the form listens and calls UpdateDeviceList only
        /// when the section has just been opened.
        /// </summary>
        public event Action? ExpandedChanged;

        private void UpdateText()
            => _toggle.Text = (Expanded ? "▽ " : "▷ ") + L.T("見つかった機器", "Devices found");
    }

    /// <summary>
    /// Builds the whole layout in a fixed order, then starts the refresh timer. BuildConflictBanner
    /// must run before UpdateView, because the view update writes to the banner's buttons and
    /// label.
    /// </summary>
    public StatusForm(Func<StatusSnapshot> snapshot, Action<bool, bool> onToggle, TrayAppContext owner, Icon appIcon)
    {
        _snapshot = snapshot;
        _onToggle = onToggle;
        _owner = owner;
        Text = "DAW Controller Receiver";
        Icon = appIcon;
        // With DPI scaling, every pixel size below is scaled from a 96 DPI base; at 144 DPI, for
        // example, the 780-wide window becomes 1170.
        AutoScaleDimensions = new SizeF(96f, 96f);   // コードは 100% DPI 基準で書いてある
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(780, 560);
        MinimumSize = new Size(720, 320);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Yu Gothic UI", 9.5f);

        // ---- メニュー ----
        var menu = new MenuStrip();
        var settings = new ToolStripMenuItem(L.T("設定", "Settings"));
        var langMenu = new ToolStripMenuItem(L.T("言語", "Language"));
        ToolStripMenuItem langAuto = new(L.T("自動 (OSに合わせる)", "Auto (follow OS)")) { CheckOnClick = false };
        ToolStripMenuItem langJa = new("日本語");
        ToolStripMenuItem langEn = new("English");
        langAuto.Click += (_, _) => _owner.SetLanguage(UiLanguage.Auto);
        langJa.Click += (_, _) => _owner.SetLanguage(UiLanguage.Japanese);
        langEn.Click += (_, _) => _owner.SetLanguage(UiLanguage.English);
        langMenu.DropDownItems.AddRange(new ToolStripItem[] { langAuto, langJa, langEn });
        // Checkmarks are recomputed from the owner each time the menu opens, so a language change
        // made elsewhere is still shown correctly.
        langMenu.DropDownOpening += (_, _) =>
        {
            langAuto.Checked = _owner.CurrentLanguage == UiLanguage.Auto;
            langJa.Checked = _owner.CurrentLanguage == UiLanguage.Japanese;
            langEn.Checked = _owner.CurrentLanguage == UiLanguage.English;
        };
        var autoStartItem = new ToolStripMenuItem(L.T("パソコン起動時に自動起動", "Launch at startup"))
        {
            CheckOnClick = true,
            Checked = _owner.AutoStartEnabled,
        };
        autoStartItem.CheckedChanged += (_, _) => _owner.SetAutoStart(autoStartItem.Checked);
        // Re-reads the owner's autostart state on every open so the checkmark matches the real
        // setting rather than the last click.
        settings.DropDownOpening += (_, _) => autoStartItem.Checked = _owner.AutoStartEnabled;
        settings.DropDownItems.AddRange(new ToolStripItem[]
        {
            langMenu,
            new ToolStripSeparator(),
            autoStartItem,
        });

        var help = new ToolStripMenuItem(L.T("ヘルプ", "Help"));
        var about = new ToolStripMenuItem(L.T("バージョン情報", "About"));
        about.Click += (_, _) => ShowAbout();
        help.DropDownItems.Add(about);

        menu.Items.Add(settings);
        menu.Items.Add(help);
        MainMenuStrip = menu;

        // ---- 2枚の状態カード（Bluetooth / ネットワーク） ----
        _bleCard = new TransportCard("\uE702", "Bluetooth",
            onToggle: enabled => _onToggle(true, enabled));
        _netCard = new TransportCard("\uE701", L.T("ネットワーク (Wi-Fi)", "Network (Wi-Fi)"),
            onToggle: enabled => _onToggle(false, enabled));

        // Row 0 holds the two cards and row 1 the two device sections, so each device list sits
        // under the card of the same transport in a 50/50 column.
        _cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(10, 10, 10, 4),
        };
        _cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _cards.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _cards.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _cards.Controls.Add(_bleCard, 0, 0);
        _cards.Controls.Add(_netCard, 1, 0);

        // A section starts expanded only when its approved list is empty; with at least one
        // approved name it starts collapsed.
        _bleDevs = new DeviceSection(owner.BleApprovedNames.Count == 0);
        _netDevs = new DeviceSection(owner.NetApprovedNames.Count == 0);
        _bleDevs.ExpandedChanged += () => { if (_bleDevs.Expanded) UpdateDeviceList(); };
        _netDevs.ExpandedChanged += () => { if (_netDevs.Expanded) UpdateDeviceList(); };
        _cards.Controls.Add(_bleDevs, 0, 1);
        _cards.Controls.Add(_netDevs, 1, 1);
        // Device rows have a fixed width computed from the table, so they must be resized by hand
        // whenever the table width changes.
        _cards.Resize += (_, _) => ResizeDeviceRows();

        // ---- 動作ログ（折りたたみ可） ----
        _logToggle = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Color.DimGray,
            Padding = new Padding(16, 6, 16, 0),
            Cursor = Cursors.Hand,
        };
        _logToggle.Click += (_, _) => ToggleLog();

        _logBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Font = new Font("Consolas", 9f),
            WordWrap = false,
        };
        _logPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 0, 16, 16),
        };
        _logPanel.Controls.Add(_logBox);

        // Later-added Top controls are docked first, so the final order from top to bottom is
        // menu, conflict bar, cards, log header, and then the log panel filling the rest.
        Controls.Add(_logPanel);       // Fill は最後
        _conflictBanner = BuildConflictBanner();   // 競合したらここに出す
        Controls.Add(_logToggle);
        Controls.Add(_cards);
        Controls.Add(_conflictBanner);
        Controls.Add(menu);            // Top は最後に置くとメニューが最上部に来る

        UpdateLogToggleText();

        _refresh = new System.Windows.Forms.Timer { Interval = 250 };
        _refresh.Tick += (_, _) => UpdateView();
        _refresh.Start();
        // Called once right away so the window shows real state before the first 250 ms tick.
        UpdateView();

        // 「ウィンドウを閉じたらタスクトレイへ格納」。アプリは終了しない。
        FormClosing += (s, e) =>
        {
            // Only a user close is cancelled; any other close reason, such as application exit or
            // shutdown, lets the form close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Disposed += (_, _) =>
        {
            _refresh.Stop();
            _refresh.Dispose();
            // Only the bold button font is disposed here, because the regular one is the form's
            // own Font object.
            _btnFontBold.Dispose();
        };
    }

    /// <summary>
    /// Assigned inside BuildConflictBanner, which the constructor calls before any code reads them;
    /// the null-forgiving initializers only satisfy nullable checks.
    /// </summary>
    private Button _btnUseBle = null!;
    private Button _btnUseNet = null!;
    private Label _bannerMsg = null!;
    private Font _btnFontRegular = null!;
    private Font _btnFontBold = null!;

    /// <summary>競合解決バー（隠し時は高さ0なので残りレイアウトは変わらない）。</summary>
    private Panel BuildConflictBanner()
    {
        // Starts hidden; UpdateView sets Visible on every tick from the conflict condition.
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Color.FromArgb(255, 248, 220),
            Padding = new Padding(14, 8, 14, 10),
            Visible = false,
        };
        _bannerMsg = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 8),
            ForeColor = Color.FromArgb(120, 80, 0),
            Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold),
        };
        // The button row is added before the message label, so the label is docked above it.
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        _btnUseBle = new Button { Text = L.T("Bluetoothを使う", "Use Bluetooth"), AutoSize = true, Height = 28, Margin = new Padding(0, 0, 8, 0) };
        _btnUseBle.Click += (_, _) => _owner.ResolveDualConflict(DualChoice.UseBle);
        _btnUseNet = new Button { Text = L.T("ネットワークを使う", "Use Network"), AutoSize = true, Height = 28, Margin = new Padding(0, 0, 8, 0) };
        _btnUseNet.Click += (_, _) => _owner.ResolveDualConflict(DualChoice.UseNet);
        // Both buttons start regular; UpdateView switches one of them to bold to mark the faster
        // transport.
        _btnFontRegular = Font;
        _btnFontBold = new Font(Font, FontStyle.Bold);
        _btnUseBle.Font = _btnFontRegular;
        _btnUseNet.Font = _btnFontRegular;
        row.Controls.Add(_btnUseBle);
        row.Controls.Add(_btnUseNet);
        bar.Controls.Add(row);
        bar.Controls.Add(_bannerMsg);
        return bar;
    }

    /// <summary>
    /// Starts empty, so the first snapshot that has any log lines differs and gets written.
    /// </summary>
    private string[] _shownLog = [];

    /// <summary>
    /// スナップショットを1つ取り、カード・機器欄・動作ログ・競合バーを更新する（250ms ごと）。
    /// </summary>
    private void UpdateView()
    {
        var s = _snapshot();
        // 空の名前は null で渡す（カードが「(未作成)」などを出す）
        _bleCard.Update(s.BleEnabled, s.BleState, NullIfEmpty(s.BleDevice), NullIfEmpty(s.BlePort),
            s.BleCount, s.BleLastMidiAt, s.BleRttMs, s.BleJitterMs);
        _netCard.Update(s.NetEnabled, s.NetState, NullIfEmpty(s.NetPeer), NullIfEmpty(s.NetPort),
            s.NetCount, s.NetLastMidiAt, s.NetRttMs, s.NetJitterMs);

        // Skipped while both sections are collapsed; ExpandedChanged triggers a refresh when one
        // is opened again.
        if (_bleDevs.Expanded || _netDevs.Expanded) UpdateDeviceList();

        // 動作ログは行が変わった時だけ書き直し、最新行までスクロール
        if (!s.RecentLog.SequenceEqual(_shownLog))
        {
            // Stores its own array so the next tick compares against exactly what was written to
            // the box.
            _shownLog = s.RecentLog.ToArray();
            _logBox.Lines = _shownLog;
            // Moving the caret to the end and scrolling to it keeps the newest line in view after
            // each rewrite.
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.ScrollToCaret();
        }

        // 両方接続 = 同じMIDIがDAWに2回届く → どちらを使うか尋ねる（速い方=スコアが小さい方を太字）
        bool conflict = s.BleEnabled && s.NetEnabled
            && s.BleState == EngineState.Connected && s.NetState == EngineState.Connected
            && !_owner.AllowBothTransports;
        if (conflict)
        {
            _bannerMsg.Text = L.T("Bluetoothとネットワークの両方が接続されているため、すべてのMIDIがDAWに2回届きます。\nどちらを使いますか？",
                                  "Both Bluetooth and network are connected, so every message reaches the DAW twice.\nWhich one should be used?");
            // 片方でもスコア未計測なら比較は false（どちらも通常表示）
            _btnUseBle.Font = s.BleScore < s.NetScore ? _btnFontBold : _btnFontRegular;
            _btnUseNet.Font = s.NetScore < s.BleScore ? _btnFontBold : _btnFontRegular;
        }
        _conflictBanner.Visible = conflict;
    }

    /// <summary>
    /// Lets the card fall back to its placeholder text for both null and empty names.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>機器行の幅（2列で折り返さない）。</summary>
    private int DeviceRowWidth()
        => Math.Max(180, (_cards.ClientSize.Width - 20) / 2 - 24);

    /// <summary>
    /// Sets every existing row to the current column width; RebuildColumn uses the same width when
    /// it creates new rows.
    /// </summary>
    private void ResizeDeviceRows()
    {
        foreach (var list in new[] { _bleDevs.List, _netDevs.List })
            foreach (Control c in list.Controls) c.Width = DeviceRowWidth();
    }

    /// <summary>ネットワーク側の表示名。名前が「DAW Controller」なら
    /// 「［Androidアプリ］」を付ける。</summary>
    private static string NetDisplay(string name)
        => string.Equals(name.Trim(), "DAW Controller", StringComparison.OrdinalIgnoreCase)
            ? name + L.T("［Androidアプリ］", " [Android app]")
            : name;

    /// <summary>
    /// 機器欄を組む（2列）。左=Bluetooth（登録済み + 電波のある機器）、
    /// 右=ネットワーク（発見済み + 保存している機器）。各行に操作ボタン（接続 / 解除）。
    /// </summary>
    private void UpdateDeviceList()
    {
        var blue = Color.FromArgb(0, 110, 220);

        // ---- 左列: Bluetooth ----
        var bleRows = new List<(string key, string text, Color color, string? btn, Action? act)>();
        string? bleConnected = _owner.BleConnectedName;
        foreach (var name in _owner.BleApprovedNames)
        {
            // Compared case-insensitively; when nothing is connected, bleConnected is null and
            // Equals returns false for every name.
            bool connected = name.Equals(bleConnected, StringComparison.OrdinalIgnoreCase);
            // The key carries the connected flag, so a change between connected and waiting alters
            // the signature even if the text were identical.
            bleRows.Add(($"BA|{name}|{connected}",
                name + (connected ? L.T("　✓ 接続中（自動接続）", "　✓ connected (auto)")
                                  : L.T("　（自動接続・待機中）", "　(auto, waiting)")),
                connected ? blue : Color.DimGray, L.T("解除", "Forget"),
                () => _owner.UnapproveBle(name)));
        }
        // Unapproved candidates are listed only while no Bluetooth device is connected; once one
        // connects, only the approved rows remain.
        if (bleConnected == null)
        {
            foreach (var (name, rssi) in _owner.BleCandidates)
            {
                // A candidate that matches an approved name in any letter case is skipped so it is
                // not listed twice.
                if (_owner.BleApprovedNames.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                // The signal strength is part of the text, so any RSSI change alters the signature
                // and rebuilds the columns. The Connect action takes no name.
                bleRows.Add(("BC|" + name, name + L.T($"　(電波 {rssi}dBm)", $"　(signal {rssi}dBm)"),
                    Color.Black, L.T("接続する", "Connect"), () => _owner.ArmBleConnect()));
            }
        }
        // A placeholder row with a null button gets no Button in RebuildColumn.
        if (bleRows.Count == 0)
            bleRows.Add(("bempty", L.T("（見つかりません）", "(none found)"), Color.Gray, null, null));

        // ---- 右列: ネットワーク ----
        string? netConnected = _owner.NetConnectedName;
        var netDiscovered = _owner.NetDiscovered;
        var netRows = new List<(string key, string text, Color color, string? btn, Action? act)>();
        foreach (var name in _owner.NetApprovedNames)
        {
            bool isConnected = name.Equals(netConnected, StringComparison.OrdinalIgnoreCase);
            // An approved name counts as visible when any discovered entry has the same name,
            // ignoring case; this chooses between the waiting and not-found suffixes.
            bool visible = netDiscovered.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            string suffix = isConnected ? L.T("　✓ 接続中（自動接続）", "　✓ connected (auto)")
                : visible ? L.T("　（自動接続・待機中）", "　(auto, waiting)") : L.T("　（自動接続・見つかりません）", "　(auto, not found)");
            // Both flags are in the key, so a device that appears, disappears or connects always
            // causes a rebuild.
            netRows.Add(($"NA|{name}|{isConnected}|{visible}", NetDisplay(name) + suffix,
                isConnected ? blue : Color.DimGray, L.T("解除", "Forget"), () => _owner.UnapproveNet(name)));
        }
        foreach (var d in netDiscovered)
        {
            if (_owner.NetApprovedNames.Any(a => a.Equals(d.Name, StringComparison.OrdinalIgnoreCase))) continue;
            // The discovery source is part of both the key and the text, so the same name found
            // through two sources gives two rows.
            netRows.Add(("NC|" + d.Name + "|" + d.Source, NetDisplay(d.Name) + "　(" + d.Source + ")", Color.Black,
                L.T("接続する", "Connect"), () => _owner.ApproveNet(d.Name)));
        }
        if (netRows.Count == 0)
            netRows.Add(("nempty", L.T("（見つかりません — 同じWi-Fiにいますか？）", "(none found — same Wi-Fi?)"), Color.Gray, null, null));

        // Both columns share one signature, so a change in either column rebuilds both.
        string sig = string.Join("\n", bleRows.Concat(netRows).Select(r => r.key + r.text + r.btn));
        if (sig == _devSignature) return;
        _devSignature = sig;
        RebuildColumn(_bleDevs.List, bleRows);
        RebuildColumn(_netDevs.List, netRows);
    }

    /// <summary>
    /// Replaces every row control in the column. Each row is a fixed-height panel with a filling
    /// label and, when a button label is given, a right-docked button.
    /// </summary>
    private void RebuildColumn(FlowLayoutPanel col, List<(string key, string text, Color color, string? btn, Action? act)> rows)
    {
        col.SuspendLayout();
        // Takes a snapshot of the controls with ToList before removing them, since removing items
        // while enumerating the live collection would fail. Each old row is disposed, which also
        // disposes its label and button.
        foreach (var old in col.Controls.Cast<Control>().ToList()) { col.Controls.Remove(old); old.Dispose(); }
        foreach (var r in rows)
        {
            var line = new Panel { Width = DeviceRowWidth(), Height = 30, Margin = new Padding(0, 1, 0, 1) };
            var lbl = new Label { Dock = DockStyle.Fill, Text = r.text, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = r.color, AutoEllipsis = true };
            line.Controls.Add(lbl);
            if (r.btn != null)
            {
                // Added after the filling label, so it is docked first and takes the right edge;
                // the label then fills what is left and shows an ellipsis when its text is too
                // long.
                var b = new Button { Dock = DockStyle.Right, AutoSize = true, Text = r.btn };
                // Each handler captures its own row tuple, so the button runs the action for its
                // own device name.
                b.Click += (_, _) => r.act?.Invoke();
                line.Controls.Add(b);
            }
            col.Controls.Add(line);
        }
        col.ResumeLayout();
    }

    /// <summary>
    /// Remembers the window height from just before the log was collapsed; it stays zero until the
    /// first collapse.
    /// </summary>
    private int _expandedHeight;

    /// <summary>
    /// 動作ログの表示/非表示。隠している間はウィンドウ高さも縮める。
    /// </summary>
    private void ToggleLog()
    {
        _logExpanded = !_logExpanded;
        if (!_logExpanded)
        {
            // Saved before the height is changed so the restore step can return to it.
            _expandedHeight = Height;
            _logPanel.Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;   // ログ欄の引き延ばしを止める
            var menuH = MainMenuStrip?.Height ?? 0;
            // The non-client height, meaning the title bar plus borders. For example, a height of
            // 560 with a client height of 521 gives 39.
            int chrome = Height - ClientSize.Height;
            // Adds up the visible stack above the log plus 6 px. For example, 39 chrome + 24 menu
            // + 0 bar + 400 cards + 26 header + 6 = 495. The bar's height only counts while it is
            // shown.
            Height = chrome + menuH
                + (_conflictBanner.Visible ? _conflictBanner.Height : 0)
                + _cards.Height + _logToggle.Height + 6;
        }
        else
        {
            _logPanel.Visible = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            // Falls back to 540 when the saved height is 300 or less.
            Height = _expandedHeight > 300 ? _expandedHeight : 540;
        }
        UpdateLogToggleText();
    }

    private void UpdateLogToggleText()
        => _logToggle.Text = (_logExpanded ? "▽ " : "▷ ") + L.T("動作ログ", "Activity log");

    /// <summary>「ヘルプ > バージョン情報」: 製作者情報と使い方。</summary>
    private void ShowAbout()
    {
        string ver = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "?";
        MessageBox.Show(this,
            "DAW Controller Receiver  v" + ver + "\n\n"
            + L.T("制作者: solbedex\n\n"
                + "DAW Controller (iOS / Android) 用のWindowsレシーバー。\n"
                + "Bluetoothとネットワーク(Wi-Fi)のMIDIを受信し、\n"
                + "DAWから使えるMIDI入力ポートを提供します。",
                  "Created by solbedex\n\n"
                + "Windows receiver for DAW Controller (iOS / Android).\n"
                + "Receives MIDI over Bluetooth and network (Wi-Fi) and\n"
                + "provides MIDI input ports for your DAW."),
            L.T("バージョン情報", "About"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Uses the first threshold that matches and truncates toward zero. For example, 2.5 s gives
    /// "just now", 45 s gives "45s ago", 125 s gives "2m ago", and 7300 s gives "2h ago".
    /// </summary>
    private static string Humanize(TimeSpan t)
    {
        if (t.TotalSeconds < 3) return L.T("たった今", "just now");
        if (t.TotalSeconds < 60) return L.T($"{(int)t.TotalSeconds}秒前", $"{(int)t.TotalSeconds}s ago");
        if (t.TotalMinutes < 60) return L.T($"{(int)t.TotalMinutes}分前", $"{(int)t.TotalMinutes}m ago");
        return L.T($"{(int)t.TotalHours}時間前", $"{(int)t.TotalHours}h ago");
    }

    /// <summary>
    /// トランスポート1つ分のカード（左: Bluetooth / 右: ネットワーク）。
    ///
    /// 状態ごとに文言とアイコンの色が変わる:
    ///   無効     = 灰
    ///   探索中   = 暗い灰
    ///   接続中   = 黄土
    ///   接続済み = 青
    /// </summary>
    private sealed class TransportCard : Panel
    {
        /// <summary>
        /// The glyph label whose colour shows the connection state.
        /// </summary>
        private readonly Label _icon;
        private readonly CheckBox _enable;
        private readonly Label _state;
        private readonly Label _metric;
        private readonly Label _port;
        private readonly Label _stats;
        /// <summary>
        /// Both fonts stay null until the first OnFontChanged; until then Update falls back to the
        /// card's own Font.
        /// </summary>
        private Font? _metricRegular;
        private Font? _metricBold;

        public TransportCard(string iconGlyph, string title, Action<bool> onToggle)
        {
            // The fixed height fits the 32 px header, 32 px state line, three 22 px lines and the
            // padding.
            Height = 150;
            Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Margin = new Padding(8);
            BorderStyle = BorderStyle.FixedSingle;
            Padding = new Padding(12, 8, 12, 8);
            BackColor = Color.FromArgb(250, 250, 252);

            // 1行目: アイコン [タイトル] [チェックボックス]
            var header = new Panel { Dock = DockStyle.Top, Height = 32 };
            _icon = new Label
            {
                Dock = DockStyle.Left, Width = 30, Text = iconGlyph,
                Font = new Font("Segoe Fluent Icons", 14f),
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Gray,
            };
            var caption = new Label
            {
                Dock = DockStyle.Fill, Text = title,
                Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            _enable = new CheckBox
            {
                Dock = DockStyle.Right, Text = "Active", Checked = true,
                TextAlign = ContentAlignment.MiddleLeft, AutoSize = false,
            };
            // Sized once here and again whenever the font changes, because AutoSize is off and the
            // text width depends on the font.
            FitEnableWidth();
            // The _suppress check stops Update's own changes to Checked from being reported back
            // through onToggle.
            _enable.CheckedChanged += (_, _) => { if (!_suppress) onToggle(_enable.Checked); };
            header.Controls.Add(caption);
            // Within the header, the later-added icon and checkbox are docked first to the left
            // and right edges, and the caption fills the space between them.
            header.Controls.Add(_icon);
            header.Controls.Add(_enable);

            _state = new Label
            {
                Dock = DockStyle.Top, Height = 32,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Yu Gothic UI", 11.5f, FontStyle.Bold),
                AutoEllipsis = true,
            };
            _metric = new Label
            {
                Dock = DockStyle.Top, Height = 22,
                ForeColor = Color.DimGray, AutoEllipsis = true,
            };
            _port = new Label
            {
                Dock = DockStyle.Top, Height = 22,
                ForeColor = Color.DimGray, AutoEllipsis = true,
            };
            _stats = new Label
            {
                Dock = DockStyle.Top, Height = 22,
                ForeColor = Color.DimGray, AutoEllipsis = true,
            };
            // Top のドック順は後に足したものが上に来る
            Controls.Add(_stats);
            Controls.Add(_port);
            Controls.Add(_metric);
            Controls.Add(_state);
            Controls.Add(header);
        }

        /// <summary>
        /// 「Active」の文字幅を実測してチェックボックス幅を決める。
        /// </summary>
        private void FitEnableWidth()
        {
            int textW = TextRenderer.MeasureText(_enable.Text, _enable.Font).Width;
            // For example, a measured text width of 40 gives a checkbox width of 68.
            _enable.Width = textW + 28;   // ボックス + チェック間隔ぶんの余白
        }

        /// <summary>フォント変更時にチェックボックス幅と計測表示用のフォントを作り直す。</summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitEnableWidth();
            _metricRegular?.Dispose();
            _metricBold?.Dispose();
            // The bold variant is half a point larger than the regular one, which helps warnings
            // and the receiving line stand out.
            _metricRegular = new Font(Font.FontFamily, Font.Size);
            _metricBold = new Font(Font.FontFamily, Font.Size + 0.5f, FontStyle.Bold);
        }

        /// <summary>
        /// Disposes the two metric fonts this card created; the labels' other fonts are left to the
        /// base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _metricRegular?.Dispose();
                _metricBold?.Dispose();
            }
            base.Dispose(disposing);
        }

        private bool _suppress;

        /// <summary>
        /// Fills the five lines of the card from one transport's values. The metric line is filled
        /// only while enabled and Connected.
        /// </summary>
        public void Update(bool enabled, EngineState state, string? device, string? port,
            long count, DateTime? lastMidi, double? rttMs, double? jitterMs)
        {
            // Checked is set under the flag, so a change that comes from the snapshot does not
            // trigger the toggle callback.
            _suppress = true;
            _enable.Checked = enabled;
            _suppress = false;

            bool hasMeasure = false;   // 遅延かゆらぎの計測がある
            bool wrong = false;        // 接続済みなのに中身が来ない
            bool flowing = false;      // 受信中
            // 直近2秒以内に受信していれば受信中
            bool recent = lastMidi != null && (DateTime.Now - lastMidi.Value).TotalSeconds < 2.0;

            string metric = "";
            if (enabled)
            {
                if (state == EngineState.Connected)
                {
                    // The metric line picks the first case that holds: latency, then jitter alone,
                    // then a warning when the count is zero, then receiving when a message is
                    // recent, and otherwise a hint to play.
                    hasMeasure = rttMs != null || jitterMs != null;
                    // 遅延とゆらぎは片方だけ測れている時がある
                    if (rttMs != null)
                    {
                        // For example, rtt 12.34 and jitter 0.87 give "Latency: 12.3ms   Jitter:
                        // ±0.9ms"; with jitter null, only the latency part is shown.
                        metric = L.T($"遅延: {rttMs:F1}ms",
                                     $"Latency: {rttMs:F1}ms")
                               + (jitterMs != null ? L.T($"　ゆらぎ: ±{jitterMs:F1}ms",
                                                          $"   Jitter: ±{jitterMs:F1}ms") : "");
                    }
                    else if (jitterMs != null)
                    {
                        metric = L.T($"ゆらぎ: ±{jitterMs:F1}ms",
                                     $"Jitter: ±{jitterMs:F1}ms");
                    }
                    else if (count == 0)
                    {
                        wrong = true;
                        metric = L.T("⚠ アプリの「Live」をONにしてください",
                                     "⚠ Turn ON \"Live\" in the app");
                    }
                    else if (recent)
                    {
                        flowing = true;
                        metric = L.T("● 受信中（速度を測定中…）", "● Receiving (measuring…)");
                    }
                    else
                    {
                        metric = L.T("演奏すると速度を測定します",
                                     "Play to measure speed");
                    }
                }
                // 接続済み以外は表示しない
            }
            _metric.Text = metric;
            // Colour priority is warning orange, then receiving green, then measured blue, then
            // grey. While disabled or not connected, all flags stay false and the empty line is
            // grey.
            _metric.ForeColor = wrong ? Color.FromArgb(220, 110, 0)
                : flowing ? Color.FromArgb(0, 150, 70)
                : hasMeasure ? Color.FromArgb(0, 110, 220)
                : Color.DimGray;
            _metric.Font = (wrong || flowing) ? (_metricBold ?? Font) : (_metricRegular ?? Font);

            if (!enabled)
            {
                _state.Text = L.T("⏸ 無効（Activeで再開）", "⏸ Off (check Active to resume)");
                _state.ForeColor = Color.Gray;
                _icon.ForeColor = Color.LightGray;
            }
            else
            {
                (string text, Color stateColor, Color iconColor) = state switch
                {
                    EngineState.Connected =>
                        (L.T("接続済み: " + device, "Connected: " + device),
                         Color.FromArgb(0, 110, 220), Color.FromArgb(0, 110, 220)),
                    EngineState.Connecting =>
                        (L.T("接続中… " + device, "Connecting… " + device),
                         Color.FromArgb(180, 120, 0), Color.Gray),
                    _ =>
                        (L.T("機器を探しています…", "Looking for device…"),
                         Color.DimGray, Color.Gray),
                };
                _state.Text = text;
                _state.ForeColor = stateColor;
                _icon.ForeColor = iconColor;
            }

            // A null port, or an empty one turned into null by the form, shows the placeholder
            // instead.
            _port.Text = L.T("ポート: " + (port ?? "(未作成)"),
                             "Port: " + (port ?? "(none)"));
            // The time since the last message is computed with local DateTime.Now, the same clock
            // used for the two-second recent check.
            string last = lastMidi == null ? "-" : Humanize(DateTime.Now - lastMidi.Value);
            // N0 groups thousands with no decimals, so 12345 is shown as "12,345" in cultures that
            // use a comma separator.
            _stats.Text = L.T($"受信: {count:N0} 件　最終受信: {last}",
                              $"Received: {count:N0}   Last: {last}");
        }
    }
}
