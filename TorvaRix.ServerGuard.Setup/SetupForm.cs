using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

/// <summary>
/// Installer window. Every action button runs one workflow at a time: the window stays disabled
/// while it runs, and any failure is reported in the status line and a message box.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly TextBox _apiBaseUrl = new() { Text = "https://ops.example", Dock = DockStyle.Fill };
    private readonly TextBox _enrollmentToken = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly TextBox _machineName = new() { Text = Environment.MachineName, Dock = DockStyle.Fill };
    private readonly TextBox _installDirectory = new() { Text = SetupInstallationWorkflow.DefaultInstallDirectory, Dock = DockStyle.Fill };
    private readonly Button _browseInstallDirectory = new() { Text = "찾아보기", Width = 90, Dock = DockStyle.Right };
    private readonly Label _keyInformation = new() { Text = "설치키를 직접 입력하거나 관리자 페이지에서 받은 JSON 파일을 불러오세요.", ForeColor = Color.FromArgb(70, 90, 110), AutoEllipsis = true, Dock = DockStyle.Fill };
    private readonly Label _status = new() { Text = "등록 전", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(60, 80, 100) };
    private readonly Button _loadDocument = new() { Text = "설치키 JSON 불러오기", Dock = DockStyle.Fill };
    private readonly Button _install = new() { Text = "서버 등록 및 설치 준비", Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 119, 210), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    private readonly Button _repair = new() { Text = "기존 설치 업데이트 복구 (API키 불필요)", Dock = DockStyle.Fill, BackColor = Color.FromArgb(35, 92, 132), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    private readonly Button _uninstall = new() { Text = "설치형 제거", Dock = DockStyle.Fill, BackColor = Color.FromArgb(170, 55, 55), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, Visible = false };
    private string? _loadedDocumentPath;

    public SetupForm()
    {
        Text = "TorvaRix Server Guard 2.0 설치";
        Width = 680;
        Height = 565;
        MinimumSize = new Size(620, 525);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Malgun Gothic", 10);
        // Falls back to the shield icon when none can be extracted from the executable.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Shield;
        var header = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = Color.FromArgb(22, 48, 78), Padding = new Padding(24, 18, 24, 12) };
        header.Controls.Add(new Label
        {
            Text = "TorvaRix Server Guard",
            ForeColor = Color.White,
            Font = new Font("Malgun Gothic", 20, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(20, 15)
        });
        header.Controls.Add(new Label
        {
            Text = "매장 서버를 ProductOps에 등록하고 장치별 인증키를 발급합니다.",
            ForeColor = Color.FromArgb(205, 220, 238),
            AutoSize = true,
            Location = new Point(23, 61)
        });
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(25, 20, 25, 20),
            ColumnCount = 2,
            RowCount = 10
        };
        // Fixed label column. The input column takes the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        // The last row takes all remaining height, so the status text can wrap.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        AddRow(layout, 0, "ProductOps 주소", _apiBaseUrl);
        AddRow(layout, 1, "매장 설치키", _enrollmentToken);
        AddRow(layout, 2, "서버 이름", _machineName);
        var installationFolder = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        installationFolder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        installationFolder.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        installationFolder.Controls.Add(_installDirectory, 0, 0);
        installationFolder.Controls.Add(_browseInstallDirectory, 1, 0);
        _browseInstallDirectory.Click += BrowseInstallDirectory;
        AddRow(layout, 3, "설치 폴더", installationFolder);
        // Row 4 has no label; the load button sits alone under the inputs.
        layout.Controls.Add(_loadDocument, 1, 4);
        layout.Controls.Add(new Label { Text = "설치키 정보", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 5);
        layout.Controls.Add(_keyInformation, 1, 5);
        _loadDocument.Click += LoadDocument;
        layout.Controls.Add(_progress, 1, 6);
        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        actions.Controls.Add(_repair, 0, 0);
        actions.Controls.Add(_uninstall, 1, 0);
        layout.Controls.Add(actions, 1, 7);
        layout.Controls.Add(_install, 1, 8);
        layout.Controls.Add(_status, 1, 9);
        _install.Click += async (_, _) => await RegisterAsync();
        _repair.Click += async (_, _) => await RepairExistingAsync();
        _uninstall.Click += async (_, _) => await UninstallAsync();
        // Add order matters for docking. The header, added last, sits at the back of the z-order
        // and docks first, taking the top. The filled layout then takes what is left. Swapped, the
        // layout would fill the whole window beneath the header.
        Controls.Add(layout);
        Controls.Add(header);
        // This is checked only here and in SetBusy, not when the folder text changes. A new folder
        // is re-evaluated after the next action finishes.
        _uninstall.Enabled = UninstallWorkflow.IsInstalled(_installDirectory.Text);
    }

    private void BrowseInstallDirectory(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "TorvaRix Server Guard를 설치할 폴더를 선택하세요.",
            SelectedPath = _installDirectory.Text,
#if NET
            UseDescriptionForTitle = true,
#endif
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The chosen folder is normalized before it is shown, so install, repair and uninstall
            // all receive the same form.
            _installDirectory.Text = SetupInstallationWorkflow.NormalizeInstallDirectory(dialog.SelectedPath);
        }
    }

    private static void AddRow(TableLayoutPanel layout, int row, string label, Control control)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    private void LoadDocument(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "TorvaRix Server Guard 설치키 선택",
            Filter = "설치키 JSON (*.json)|*.json|모든 파일 (*.*)|*.*",
            CheckFileExists = true
        };
        // Cancelling the dialog leaves every field and the status unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var json = File.ReadAllText(dialog.FileName);
            // Property names match regardless of case. A document that deserializes to null is
            // rejected.
            var document = JsonSerializer.Deserialize<EnrollmentDocument>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("설치키 문서를 읽을 수 없습니다.");
            if (!document.Product.Equals("TorvaRix Server Guard", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("TorvaRix Server Guard 설치키 문서가 아닙니다.");
            if (string.IsNullOrWhiteSpace(document.ApiBaseUrl) || string.IsNullOrWhiteSpace(document.EnrollmentToken))
                throw new InvalidDataException("ProductOps 주소 또는 설치키가 비어 있습니다.");
            // Fields are overwritten only after every check passes, so a bad file leaves earlier
            // values untouched.
            _apiBaseUrl.Text = document.ApiBaseUrl;
            _enrollmentToken.Text = document.EnrollmentToken;
            // Remembered so the install passes it as the deployment document path.
            _loadedDocumentPath = dialog.FileName;
            // Falls back from store name to organization ID, then to a fixed placeholder.
            var storeSummary = !string.IsNullOrWhiteSpace(document.StoreName) ? document.StoreName : document.OrganizationId ?? "매장 정보 없음";
            // Each part is optional. For 5 devices expiring at 2:30 PM, the text gets " · 서버 5대 ·
            // 만료 yyyy-MM-dd 14:30".
            var capacity = document.MaximumDevices.HasValue ? $" · 서버 {document.MaximumDevices}대" : "";
            var expires = document.ExpiresAt.HasValue ? $" · 만료 {document.ExpiresAt:yyyy-MM-dd HH:mm}" : "";
            _keyInformation.Text = $"{storeSummary}{capacity}{expires}";
            SetStatus("설치키 문서를 불러왔습니다.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            MessageBox.Show(this, ex.Message, "설치키 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RegisterAsync()
    {
        // Disabling all inputs stops a second click from starting an overlapping workflow while
        // this one awaits.
        SetBusy(true);
        try
        {
            var workflow = new SetupOrchestrator();
            var result = await workflow.InstallAsync(
                new SetupRegistrationInput(_apiBaseUrl.Text, _enrollmentToken.Text, _machineName.Text, EnrollmentFile: _loadedDocumentPath),
                installDirectory: _installDirectory.Text,
                progress: message => BeginInvoke(() => SetStatus(message, false)));
            // The key is cleared only after a successful install. After a failure it stays in
            // place so the user can retry without entering it again.
            _enrollmentToken.Clear();
            // A document that no longer exists after the install is forgotten, so a later install
            // does not pass a missing path.
            if (!string.IsNullOrWhiteSpace(_loadedDocumentPath) && !File.Exists(_loadedDocumentPath)) _loadedDocumentPath = null;
            // Shown only when both counts are present, e.g. 3 registered of 5 gives " · 등록 3/5대".
            var capacity = result.Registration.RegisteredDevices.HasValue && result.Registration.MaximumDevices.HasValue
                ? $" · 등록 {result.Registration.RegisteredDevices}/{result.Registration.MaximumDevices}대"
                : "";
            _keyInformation.Text = $"장치 ID: {result.Registration.DeviceId}{capacity}";
            SetStatus("Agent 서비스와 Tray 설치가 완료되었습니다.", false);
            MessageBox.Show(this,
                $"설치가 완료되었습니다.\n\nAgent: {result.Installation.AgentPath}\n서비스: {result.Installation.ServiceName}",
                "설치 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"등록 실패: {ex.Message}", true);
            MessageBox.Show(this, ex.Message, "등록 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task RepairExistingAsync()
    {
        SetBusy(true);
        try
        {
            // Repair reads only the install folder. The address, key and server name fields play
            // no part in it.
            var result = await new SetupOrchestrator().RepairExistingAsync(
                installDirectory: _installDirectory.Text,
                progress: message => BeginInvoke(() => SetStatus(message, false)));
            _keyInformation.Text = $"기존 장치 유지: {result.Registration.DeviceId} · {result.Registration.MachineName}";
            SetStatus("기존 등록을 유지하고 Agent와 Tray를 업데이트했습니다.", false);
            MessageBox.Show(this,
                $"업데이트 복구가 완료되었습니다.\n\nAgent: {result.Installation.AgentPath}\n서비스: {result.Installation.ServiceName}",
                "업데이트 복구 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"업데이트 복구 실패: {ex.Message}", true);
            MessageBox.Show(this, ex.Message, "업데이트 복구 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task UninstallAsync()
    {
        var choice = MessageBox.Show(
            this,
            "TorvaRix Server Guard를 제거합니다.\n\n[예] 프로그램과 로컬 운영 데이터를 모두 삭제\n[아니요] 프로그램만 삭제하고 등록 정보·정책 기록은 보존\n[취소] 제거하지 않음",
            "설치형 제거",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Warning);
        // A closed dialog also returns Cancel. Yes removes local data, and No keeps registration
        // and policy records.
        if (choice == DialogResult.Cancel) return;

        SetBusy(true);
        try
        {
            await UninstallWorkflow.UninstallAsync(
                _installDirectory.Text,
                purgeOperationalData: choice == DialogResult.Yes,
                progress: message => BeginInvoke(() => SetStatus(message, false)));
            MessageBox.Show(this, "프로그램 제거를 시작했습니다.", "설치형 제거", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The window closes once removal has started. Failures leave it open with the error
            // shown.
            Close();
        }
        catch (Exception ex)
        {
            SetStatus($"제거 실패: {ex.Message}", true);
            MessageBox.Show(this, ex.Message, "설치형 제거 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _apiBaseUrl.Enabled = !busy; _enrollmentToken.Enabled = !busy; _machineName.Enabled = !busy; _loadDocument.Enabled = !busy; _install.Enabled = !busy;
        _installDirectory.Enabled = !busy; _browseInstallDirectory.Enabled = !busy; _repair.Enabled = !busy;
        // Uninstall is offered only when an install is detected in the current folder, and never
        // while busy.
        _uninstall.Enabled = !busy && UninstallWorkflow.IsInstalled(_installDirectory.Text);
        _progress.Visible = busy;
    }

    private void SetStatus(string message, bool error)
    {
        _status.Text = message;
        _status.ForeColor = error ? Color.Firebrick : Color.FromArgb(30, 105, 75);
    }
}
internal sealed record ServiceRecoverySpecification(string AgentPath, string BinaryPath, string DisplayName, string Description);
