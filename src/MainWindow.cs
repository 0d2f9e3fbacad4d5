using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AoE3ImpModPatcher.Patching;

namespace AoE3ImpModPatcher
{
    internal class MainWindow : Form
    {
        private readonly string[] _args;
        private readonly Label _statusLabel = new() { Dock = DockStyle.Top, Height = 40 };
        private readonly ProgressBar _progressBar = new() { Dock = DockStyle.Top };
        private readonly Button _patchButton = new() { Text = "Patch" };
        private readonly Button _uninstallButton = new() { Text = "Uninstall" };
        private readonly ListBox _aiOptionsList = new() { Dock = DockStyle.Fill };
        private PatcherEngine _patcherEngine;

        public MainWindow(string[] args)
        {
            _args = args;
            Text = "AoE3 Improvement Mod Patcher";
            Width = 480;
            Height = 360;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            buttons.Controls.AddRange(new Control[] { _patchButton, _uninstallButton });
            // Docked controls are laid out from the last added: the status line ends up on top.
            Controls.AddRange(new Control[] { _aiOptionsList, new Label { Text = "AI options:", Dock = DockStyle.Top }, buttons, _progressBar, _statusLabel });

            _patchButton.Click += async (_, _) => await RunJob(Patch);
            _uninstallButton.Click += async (_, _) => await RunJob(() => _patcherEngine.Uninstall());
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Created on the UI thread, so that the engine's progress reports arrive on it.
            _patcherEngine = new PatcherEngine(ConfigurationManager.AppSettings["WebRoot"]);
            _patcherEngine.ExceptionHappened += ShowException;
            ((Progress<PatchingProgress>)_patcherEngine.ProgressChanged).ProgressChanged += (_, progress) => ShowProgress(progress);
            ShowAIOptions();

            await RunJob(CheckConnectivity);
            if (_args.Contains("update"))
                await RunJob(Patch);
        }

        private async Task CheckConnectivity()
        {
            _statusLabel.Text = "Checking connectivity...";
            try
            {
                _statusLabel.Text = await _patcherEngine.CheckConnectivity() ? "Online." : "Offline.";
            }
            catch (Exception e)
            {
                _statusLabel.Text = $"Offline: {e.GetBaseException().Message}";
            }
        }

        private async Task Patch()
        {
            await _patcherEngine.Patch();
            _statusLabel.Text = "The mod is up to date.";
            ShowAIOptions();
        }

        private async Task RunJob(Func<Task> job)
        {
            _patchButton.Enabled = _uninstallButton.Enabled = false;
            try
            {
                await job();
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            finally
            {
                _patchButton.Enabled = _uninstallButton.Enabled = true;
            }
        }

        private void ShowException(Exception e)
        {
            _statusLabel.Text = $"Error: {e.GetBaseException().Message}";
            _progressBar.Style = ProgressBarStyle.Continuous;
        }

        private void ShowProgress(PatchingProgress progress)
        {
            _statusLabel.Text = progress.Status;
            _progressBar.Style = progress.Progress >= 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (progress.Progress >= 0)
                _progressBar.Value = (int)Math.Min(progress.Progress, 100);
        }

        private void ShowAIOptions()
        {
            _aiOptionsList.Items.Clear();
            _aiOptionsList.Items.AddRange(_patcherEngine.AIOptions.ToArray<object>());
        }
    }
}
