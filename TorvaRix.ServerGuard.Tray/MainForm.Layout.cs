/*
 * The Tray's status window is a tab control plus a banner. The tabs cover dashboard, defense,
 * audit and log pages, and a settings page outside portable mode. Each page is built from card
 * panels produced by small static factory helpers. The timer, tab changes and the first Shown all
 * route through RefreshAllSafelyAsync, and filter edits on the log page reload the logs. A refresh
 * left pending during filter use runs once the dropdown closes or the search box loses focus.
 * Button handlers go through Run, which logs and shows failures, and CloseForExit sets the flag
 * that lets a close proceed.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

/// <summary>
/// The status window's controls and the handlers that join them; the page logic lives in the
/// other MainForm files.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Receives the last runtime state when the update button is used.
    /// </summary>
    private readonly Func<AgentRuntimeState, Task> _startUpdate;
    private readonly bool _portable;
    private readonly bool _previewMode;
    /// <summary>
    /// 15000 ms. A tick refreshes only while the window is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 15000 };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, Padding = new Point(16, 6) };
    private readonly Label _headerStatus = new() { Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(0, 18, 18, 0), Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) };
    private readonly Label _status = InfoLabel(12f, FontStyle.Bold);
    private readonly Label _details = InfoLabel();
    private readonly Label _updateInfo = InfoLabel();
    private readonly Label _diagnosticStatus = InfoLabel(11f, FontStyle.Bold);
    /// <summary>
    /// The hand cursor marks that a click opens details for the component at the clicked location.
    /// </summary>
    private readonly RichTextBox _diagnosticSummary = new() { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = TextMuted, Cursor = Cursors.Hand };
    private readonly TextBox _safetyScan = Box(false);
    private readonly Label _defenseInfo = InfoLabel();
    private readonly Label _auditPolicyInfo = InfoLabel();
    private readonly TextBox _auditEvents = Box(true);
    /// <summary>
    /// Index 0 is selected in the constructor as the default. The selected item's text is what
    /// RefreshSecurityEventGrid passes to the level filter, so these texts act as filter keys.
    /// </summary>
    private readonly ComboBox _logLevel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Items = { "전체", "오류", "경고", "정보" } };
    private readonly TextBox _logSearch = new() { Width = 220 };
    private readonly Label _logSummary = new() { AutoSize = true, ForeColor = TextMuted, Padding = new Padding(8, 6, 0, 0) };
    private readonly TextBox _logs = Box(false);
    /// <summary>
    /// AutoGenerateColumns is off, so only the columns added in the constructor appear. They are
    /// bound by property name to SecurityEventViewRow.
    /// </summary>
    private readonly DataGridView _securityEvents = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoGenerateColumns = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Navy2, GridColor = Line, BorderStyle = BorderStyle.None,
        EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly ListBox _allowed = new() { Dock = DockStyle.Fill, BackColor = Navy2, ForeColor = TextPrimary, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Limited to valid TCP ports 1–65535, starting at the RDP default 3389.
    /// </summary>
    private readonly NumericUpDown _rdpPort = new() { Minimum = 1, Maximum = 65535, Value = 3389, Width = 100 };
    private readonly CheckBox _centralIp = new() { Text = "중앙 IP 변경 자동 적용 허용", AutoSize = true };
    private readonly CheckBox _centralRdp = new() { Text = "중앙 RDP 변경 허용", AutoSize = true };
    /// <summary>
    /// Null until the first agent state arrives. The update button checks it outside portable mode.
    /// </summary>
    private AgentRuntimeState? _runtime;
    private ProtectionComponentSnapshot[] _diagnosticComponents = [];
    private DateTimeOffset _lastDiagnosticAt = DateTimeOffset.MinValue;
    private bool _diagnosticRunning;
    private bool _automaticRefreshPending;
    /// <summary>
    /// Set only by CloseForExit, so HandleFormClosing can tell a real exit from a user closing the
    /// window.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Once set, RefreshAllSafelyAsync returns at once, so timer ticks and late handlers touch no
    /// disposed controls.
    /// </summary>
    private bool _formClosed;

    /// <summary>Local allowed-range settings sit beside the Agent's state in the protected data directory.</summary>
    private static string SettingsPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "local-security-settings.json");

    public MainForm(Func<AgentRuntimeState, Task> startUpdate, bool portable = false, bool forceFirstRun = false, bool previewMode = false)
    {
        _startUpdate = startUpdate;
        _portable = portable;
        _previewMode = previewMode;
        Text = previewMode ? "TorvaRix Server Guard (미리보기)" : "TorvaRix Server Guard";
        Size = new Size(1120, 760);
        MinimumSize = new Size(900, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Navy;
        ForeColor = TextPrimary;
        Font = new Font("Malgun Gothic", 9.5f);
        // Falls back to the shield icon when the executable's associated icon cannot be read.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { Icon = SystemIcons.Shield; }

        // Four cards in two columns make a 2×2 grid. The forced-refresh button also requests a new
        // protection diagnosis.
        _tabs.TabPages.Add(Page("대시보드", Grid(2,
            CardPanel("보호 상태", Stack(_status, _details)),
            CardPanel("보호 진단", Stack(_diagnosticStatus, _diagnosticSummary), ActionButton("진단 새로고침", HandleForcedRefresh)),
            CardPanel("업데이트", _updateInfo, ActionButton("업데이트 적용", (_, _) => Run("업데이트 시작", StartUpdateFromWindowAsync))),
            CardPanel("안전 점검", _safetyScan, ActionButton("안전 점검 실행", (_, _) => Run("안전 점검", RunSafetyScanAsync))))));
        _tabs.TabPages.Add(Page("방어", CardPanel("방어 정보", ScrollPanel(_defenseInfo), ActionButton("격리 전체 해제", (_, _) => Run("격리 해제", ReleaseAllQuarantinesAsync)))));
        _tabs.TabPages.Add(Page("감사", Grid(1,
            CardPanel("감사정책", ScrollPanel(_auditPolicyInfo), ActionButton("적용 감사 정책 보기", (_, _) => Run("감사 정책 보기", ShowAuditPolicyDetailsAsync))),
            CardPanel("최근 보안 감사 이벤트", _auditEvents))));
        // Set before the handlers are attached, so this initial selection does not trigger
        // RefreshLogs.
        _logLevel.SelectedIndex = 0;
        _logLevel.SelectedIndexChanged += (_, _) => RefreshLogs();
        _logLevel.DropDownClosed += HandleFilterInteractionEnded;
        _logSearch.TextChanged += (_, _) => RefreshLogs();
        _logSearch.Leave += HandleFilterInteractionEnded;
        // FillWeight values are relative widths. The nine weights total 855, so the time column
        // takes 150/855, about 18%, of the width.
        foreach (var (property, header, weight) in new[] { ("OccurredAt", "시각", 150), ("Severity", "수준", 60), ("Category", "분류", 90), ("Account", "계정", 90), ("RemoteIp", "원격 IP", 100), ("Result", "결과", 90), ("Title", "제목", 160), ("EventId", "이벤트", 55), ("Source", "출처", 60) })
            _securityEvents.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight });
        // Column 0 is OccurredAt, which is shown as local date and time to the second.
        _securityEvents.Columns[0].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
        _securityEvents.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Navy, ForeColor = TextPrimary, SelectionBackColor = Navy, Font = Font };
        _securityEvents.DefaultCellStyle = new DataGridViewCellStyle { BackColor = Navy2, ForeColor = TextPrimary, SelectionBackColor = Blue, SelectionForeColor = Color.White, Font = Font };
        _securityEvents.CellToolTipTextNeeded += (_, e) =>
        {
            // The header row has index -1 and is skipped. A data row's tooltip shows the full
            // event message, which the grid columns only excerpt.
            if (e.RowIndex >= 0 && _securityEvents.Rows[e.RowIndex].DataBoundItem is SecurityEventViewRow row) e.ToolTipText = row.Message;
        };
        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 6, 8, 0) };
        filters.Controls.AddRange([Caption("수준"), _logLevel, Caption("검색"), _logSearch, _logSummary]);
        // The filter bar is passed as the page's top control, so it sits above both log cards.
        _tabs.TabPages.Add(Page("로그", Grid(1, CardPanel("보안 이벤트", _securityEvents), CardPanel("원시 로그", _logs)), filters));
        // The tray menu hides settings in portable mode, so the window does not offer them either.
        if (!portable)
        {
            // Local to the constructor and captured by the add button's lambda, so AddAllowedRange
            // always reads this box.
            var input = new TextBox { Width = 220 };
            var rdp = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            rdp.Controls.AddRange([Caption("변경 예정 RDP 포트"), _rdpPort, _centralIp, _centralRdp]);
            // The delete button removes the selected entry only from the list. Nothing is
            // persisted until the save button runs SaveSettings.
            _tabs.TabPages.Add(Page("설정", Grid(2,
                CardPanel("허용 IP · CIDR 범위", _allowed, input, ActionButton("추가", (_, _) => AddAllowedRange(input)),
                    ActionButton("선택 삭제", (_, _) => { if (_allowed.SelectedItem is { } item) _allowed.Items.Remove(item); })),
                CardPanel("RDP · 중앙 변경", rdp, ActionButton("미리보기", (_, _) => PreviewRdp()), ActionButton("저장", (_, _) => SaveSettings())))));
            // Loads the saved settings only when the settings page exists, which is never in
            // portable mode.
            LoadSettings();
        }

        var banner = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Navy2 };
        banner.Controls.Add(new Label { Text = "TorvaRix Server Guard", Dock = DockStyle.Left, AutoSize = true, Padding = new Padding(18, 14, 0, 0), Font = new Font("Malgun Gothic", 14f, FontStyle.Bold) });
        banner.Controls.Add(_headerStatus);
        Controls.Add(_tabs);
        // The banner is added after the tabs, so it docks first at the top and the tab control
        // fills the rest.
        Controls.Add(banner);

        _diagnosticSummary.MouseClick += (_, e) => ShowDiagnosticDetailsAt(e.Location);
        // Switching tabs and the first display both refresh, so a page shows current data when it
        // is opened.
        _tabs.SelectedIndexChanged += HandleRefresh;
        Shown += HandleRefresh;
        FormClosing += HandleFormClosing;
        FormClosed += HandleFormClosed;
        // The timer keeps ticking while the window is hidden, but a hidden window does no work.
        _refreshTimer.Tick += async (_, _) => { if (Visible) await RefreshAllSafelyAsync(automatic: true); };
        _refreshTimer.Start();
        // Portable mode has no settings page, so this selects nothing there.
        if (forceFirstRun) SelectPage("설정");
    }

    internal void SelectPage(string text)
    {
        // Matches the exact tab text, so a renamed page silently stops being selectable.
        var page = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(item => item.Text == text);
        if (page is not null) _tabs.SelectedTab = page;
    }

    /// <summary>Lets the next close through HandleFormClosing, for the tray's exit.</summary>
    internal void CloseForExit()
    {
        // After disposal, Close would throw, so the call is skipped.
        if (IsDisposed) return;
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Every refresh path ends here so that a failing store or control update is logged instead
    /// of ending the process from an async void handler. A forced refresh also asks the Agent for
    /// a new protection diagnosis.
    /// </summary>
    private async Task RefreshAllSafelyAsync(bool force = false, bool automatic = false)
    {
        if (_formClosed) return;
        try
        {
            // The pending flag is cleared before refreshing, so a deferral recorded while the
            // refresh awaits survives for the next trigger.
            _automaticRefreshPending = false;
            await RefreshAllAsync(automatic);
            // The forced diagnosis runs only after the regular refresh has completed.
            if (force) await RefreshProtectionDiagnosticsAsync(force: true);
        }
        catch (Exception error)
        {
            TrayDiagnostics.Write("상태 화면 새로고침 실패", error);
        }
    }

    /// <summary>
    /// An automatic refresh would reset the log text and grid while the user picks a level or
    /// types a search, so it waits until that ends.
    /// </summary>
    private bool IsFilterInteractionActive() => _tabs.SelectedTab?.Text == "로그" && (_logSearch.Focused || _logLevel.DroppedDown);

    /// <summary>
    /// Runs as a non-automatic refresh, so it can proceed even while focus is still on a filter
    /// control.
    /// </summary>
    private async void HandleFilterInteractionEnded(object? sender, EventArgs e)
    {
        if (_automaticRefreshPending) await RefreshAllSafelyAsync();
    }

    private void RefreshSecurityEventGrid()
    {
        // Falls back to the all level when nothing is selected.
        var level = _logLevel.SelectedItem?.ToString() ?? "전체";
        var search = _logSearch.Text.Trim();
        // Task.Run keeps the store's awaits off the UI thread, so waiting here cannot deadlock.
        var rows = Task.Run(() => SecurityAuditEventStore.LoadAsync()).GetAwaiter().GetResult()
            .Select(item => new SecurityEventViewRow(item.OccurredAt.ToLocalTime(), item.Severity, EventCategory(item.EventId),
                MessageField(item.Message, "계정", "Account Name"), MessageField(item.Message, "원격 IP", "Source Network Address"),
                MessageField(item.Message, "결과", "Failure Reason"), item.Title, item.Message, item.EventId, item.Source))
            .Where(row => MatchesLevel($"{row.Severity} {row.Title} {row.Message}", level)
                && (search.Length == 0 || $"{row.Title} {row.Message} {row.Account} {row.RemoteIp}".Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(row => row.OccurredAt)
            .ToList();
        // The summary counts the rows left after the level and search filters, not every stored
        // event.
        _securityEvents.DataSource = rows;
        _logSummary.Text = $"보안 이벤트 {rows.Count:N0}건";
    }

    /// <summary>
    /// Maps Windows event ids to category labels; any id not listed gets the generic audit label.
    /// </summary>
    private static string EventCategory(int eventId) => eventId switch
    {
        4624 => "로그온 성공",
        4625 => "로그온 실패",
        4740 => "계정 잠금",
        5157 => "연결 차단",
        1116 => "Defender 탐지",
        0 => "Server Guard",
        _ => "보안 감사"
    };

    /// <summary>The value after "label:" on the first message line that starts with one of the labels.</summary>
    private static string MessageField(string message, params string[] labels) => message
        .Split('\n').Select(line => line.Trim())
        .Where(line => labels.Any(label => line.StartsWith(label, StringComparison.OrdinalIgnoreCase)) && line.Contains(':'))
        .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
        .FirstOrDefault() ?? string.Empty;

    private async Task StartUpdateFromWindowAsync()
    {
        // The portable tray's delegate ignores the state and runs its own release check.
        if (_runtime is null && !_portable)
        {
            MessageBox.Show("아직 중앙 업데이트 정보를 받지 못했습니다.", "업데이트");
            return;
        }
        // In portable mode _runtime can still be null here. The null-forgiving operator only
        // quiets the compiler and passes that null to the delegate.
        await _startUpdate(_runtime!);
    }

    private async Task RunSafetyScanAsync()
    {
        // Shown while the report is awaited. If the scan throws, this text stays and Run reports
        // the error.
        _safetyScan.Text = "안전 점검을 실행하고 있습니다...";
        var report = await SafetyScanner.RunReportAsync();
        _safetyScan.Text = SafetyScanner.Format(report);
        // Any status other than Normal or Attention, including values added later, is shown in the
        // critical colour.
        _safetyScan.ForeColor = report.Status switch
        {
            ProtectionDiagnosticStatus.Normal => StatusNormal,
            ProtectionDiagnosticStatus.Attention => StatusWarning,
            _ => StatusCritical
        };
    }

    /// <summary>Button handlers are async void, so their failures are logged and shown here.</summary>
    private static async void Run(string operation, Func<Task> action)
    {
        // The full exception goes to TrayDiagnostics, while the dialog shows only its message.
        try { await action(); }
        catch (Exception error)
        {
            TrayDiagnostics.Write(operation + " 실패", error);
            MessageBox.Show(error.Message, operation + " 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static Label InfoLabel(float size = 9.5f, FontStyle style = FontStyle.Regular) =>
        new() { AutoSize = true, Dock = DockStyle.Top, ForeColor = TextPrimary, Padding = new Padding(0, 4, 0, 8), Font = new Font("Malgun Gothic", size, style) };

    /// <summary>
    /// Only wrapping differs between callers. Audit events wrap, while logs and scan output keep
    /// long lines and scroll horizontally.
    /// </summary>
    private static TextBox Box(bool wrap) => new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = wrap, ScrollBars = ScrollBars.Both,
        BackColor = Color.FromArgb(7, 18, 31), ForeColor = Color.FromArgb(204, 224, 242), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9.5f)
    };

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = TextMuted, Padding = new Padding(8, 6, 0, 0) };

    private static Button ActionButton(string text, EventHandler onClick)
    {
        // Flat style with a matching border colour keeps the default grey border off the blue
        // button.
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White, Margin = new Padding(0, 6, 8, 0) };
        button.FlatAppearance.BorderColor = Blue;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// With width 980 and height 0, an auto-sized label wraps at 980 pixels but grows freely
    /// downward, and the panel scrolls once the text is taller than the card.
    /// </summary>
    private static Panel ScrollPanel(Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        content.MaximumSize = new Size(980, 0);
        panel.Controls.Add(content);
        return panel;
    }

    /// <summary>Controls docked to the top are added last-first so they stack in reading order.</summary>
    private static Panel Stack(params Control[] controls)
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.AddRange(controls.Reverse().ToArray());
        return panel;
    }

    /// <summary>
    /// The fill content is added first, the button bar docks at the bottom and the title is added
    /// last. Docking places the later-added controls first, so the title ends up on top and the
    /// content fills the rest.
    /// </summary>
    private static Panel CardPanel(string title, Control content, params Control[] actions)
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(14, 10, 14, 10), Margin = new Padding(8) };
        card.Controls.Add(content);
        if (actions.Length > 0)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            bar.Controls.AddRange(actions);
            card.Controls.Add(bar);
        }
        card.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 28, ForeColor = TextMuted, Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) });
        return card;
    }

    private static TableLayoutPanel Grid(int columns, params Control[] cells)
    {
        // Ceiling division: 4 cells in 2 columns give (4+1)/2 = 2 rows, and 3 cells give (3+1)/2 =
        // 2 rows with one empty cell.
        var rows = (cells.Length + columns - 1) / columns;
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Padding = new Padding(6) };
        // Equal percentages give every column and row the same share of the space.
        for (var column = 0; column < columns; column++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        for (var row = 0; row < rows; row++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
        // Cells fill left to right, row by row, so the order of the arguments is the reading
        // order.
        grid.Controls.AddRange(cells);
        return grid;
    }

    private static TabPage Page(string text, Control content, Control? top = null)
    {
        var page = new TabPage(text) { BackColor = Navy, ForeColor = TextPrimary };
        page.Controls.Add(content);
        // The top bar is added after the content, so it docks first and the content fills what
        // remains below it.
        if (top is not null) page.Controls.Add(top);
        return page;
    }
}
