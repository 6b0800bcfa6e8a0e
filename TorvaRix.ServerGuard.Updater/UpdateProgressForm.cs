/*
 * Runs the update inside a fixed-size dialog and shows its progress. Once the form is shown, it
 * passes a Progress<UpdateProgress> to Program.RunUpdateAsync, and ShowProgress logs and draws
 * each report. The form refuses to close until the run ends, then closes itself and leaves the
 * result in ExitCode.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Updater;

internal sealed class UpdateProgressForm : Form
{
    private readonly string[] _args;
    private readonly Label _status = new()
    {
        AutoSize = false,
        Location = new Point(28, 88),
        Size = new Size(535, 23),
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        ForeColor = Color.FromArgb(229, 240, 255)
    };
    private readonly Label _detail = new()
    {
        AutoSize = false,
        Location = new Point(28, 119),
        Size = new Size(535, 24),
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 8.5F),
        ForeColor = Color.FromArgb(127, 164, 205)
    };
    private readonly ProgressBar _progress = new()
    {
        Location = new Point(28, 161),
        Size = new Size(535, 24),
        Minimum = 0,
        Maximum = 100,
        Style = ProgressBarStyle.Marquee
    };
    private readonly Label _percent = new()
    {
        AutoSize = false,
        Location = new Point(28, 194),
        Size = new Size(535, 28),
        TextAlign = ContentAlignment.MiddleRight,
        Font = new Font("Segoe UI", 20F, FontStyle.Bold),
        ForeColor = Color.FromArgb(98, 181, 255)
    };
    /// <summary>
    /// Set only when the update run ends. Until then the closing handler cancels every close
    /// request, including the user's.
    /// </summary>
    private bool _completed;

    /// <summary>
    /// Stays 1 if RunUpdateAsync throws, because the assignment is skipped and only the finally
    /// block runs.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    public UpdateProgressForm(string[] args)
    {
        _args = args;
        Text = "TorvaRix Server Guard 업데이트";
        ClientSize = new Size(590, 245);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(9, 24, 43);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Shield;

        var header = new Panel { Dock = DockStyle.Top, Height = 55, BackColor = Color.FromArgb(15, 36, 61) };
        header.Controls.Add(new Label
        {
            Text = "TORVARIX SERVER GUARD",
            AutoSize = true,
            Location = new Point(28, 19),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(83, 174, 255)
        });
        Controls.Add(header);
        Controls.Add(_status);
        Controls.Add(_detail);
        Controls.Add(_progress);
        Controls.Add(_percent);

        FormClosing += (_, eventArgs) =>
        {
            if (!_completed)
            {
                eventArgs.Cancel = true;
            }
        };
        // Starting on Shown lets the window appear before the update work begins.
        Shown += RunAsync;
    }

    private async void RunAsync(object? sender, EventArgs eventArgs)
    {
        try
        {
            // Progress<T> captures the UI synchronization context here, so ShowProgress runs on
            // the UI thread and may touch controls.
            var progress = new Progress<UpdateProgress>(ShowProgress);
            ExitCode = await Program.RunUpdateAsync(_args, progress);
        }
        finally
        {
            // Must be set before Close, or the FormClosing handler would cancel this close.
            _completed = true;
            Close();
        }
    }

    private void ShowProgress(UpdateProgress update)
    {
        // A null percent is logged as "-", giving for example "-% status - detail".
        Program.WriteAutomaticLog($"{update.Percent?.ToString() ?? "-"}% {update.Status} - {update.Detail}");
        _status.Text = update.Status;
        _detail.Text = update.Detail;
        if (update.Percent is { } percent)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            // ProgressBar.Value throws outside 0..100, so the value is clamped. A report of 120
            // fills the bar while the label still reads 120%.
            _progress.Value = Math.Clamp(percent, 0, 100);
            _percent.Text = $"{percent}%";
        }
        else
        {
            // With no percent, the bar goes back to the indeterminate marquee and the label is
            // blanked.
            _progress.Style = ProgressBarStyle.Marquee;
            _percent.Text = "";
        }
    }
}
