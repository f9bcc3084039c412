/*
 * Drives the update window. On load the work moves to a thread-pool thread, which polls until no
 * process named EstateCardUpd remains and then starts the download. Every label and progress-bar
 * change is marshalled to the UI thread through the SynchronizationContext captured in the
 * constructor. When a download completes, the archive is extracted, the temporary file is deleted
 * and RestartUpdate may start another download. The application exits after a download error, a
 * successful extraction, or once attempts are spent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace EstateCard.Launcher
{
    public partial class UpdaterForm : Form
    {
        private SynchronizationContext _context;

        public UpdaterForm()
        {
            // This is captured on the UI thread so that callbacks on worker threads can send
            // control updates back to it.
            _context = SynchronizationContext.Current;
            InitializeComponent();
        }

        private void UpdaterForm_Load(object sender, EventArgs e)
        {
            // Running on a pool thread keeps the waiting loop and download setup from blocking the
            // form.
            ThreadPool.QueueUserWorkItem(StartUpdate);
        }

        private void WaitingCloseCardApp()
        {
            // Send blocks the worker until the UI thread has applied the change.
            _context.Send(
                _ =>
                    {
                        lblStatus.Text = "Ожидание завершения лаунчера...";
                        lblProgress.Text = "-";
                        pgbProgress.Style = ProgressBarStyle.Marquee;
                    }, null);
            Process[] processes;
            // The loop polls every 500 ms and ends only when no process with that name is found;
            // it has no time limit.
            do
            {
                processes = Process.GetProcessesByName("EstateCardUpd");
                Thread.Sleep(500);
            } while (processes.Length > 0);
        }

        private void StartUpdate(object state)
        {
            WaitingCloseCardApp();
            _context.Send(
                _ =>
                    {
                        lblStatus.Text = "Скачивается обновление для лаунчера...";
                        lblProgress.Text = "0 %";
                        pgbProgress.Style = ProgressBarStyle.Continuous;
                    }, null);
            // Handlers are attached before the download starts so no event is missed. Only
            // StartUpdate subscribes, so retries reuse the same handlers.
            Program.Updater.PreviousFinished = false;
            Program.Updater.ProgressChanged += Updater_ProgressChanged;
            Program.Updater.Completed += Updater_Completed;
            Program.Updater.DownloadUpdateFile();
        }

        private void RestartUpdate()
        {
            // The counter rises after every completion. With repeated extraction failures it goes
            // 1, 2, 3 with a retry each time, and the fourth failure makes it 4, so
            // IsAttemptsSpent stops further retries.
            Program.Updater.TryUpdateCount += 1;
            if (!Program.Updater.CanRestarted)
                return;
            _context.Send(
                _ =>
                {
                    lblStatus.Text = "Повторно скачивается обновление для лаунчера...";
                    lblProgress.Text = "0 %";
                    pgbProgress.Style = ProgressBarStyle.Continuous;
                }, null);
            Program.Updater.PreviousFinished = false;
            Program.Updater.DownloadUpdateFile();
        }

        private void Updater_Completed(object sender, AsyncCompletedEventArgs e)
        {
            _context.Send(
                _ =>
                    {
                        lblStatus.Text = "Распаковка обновления для лаунчера...";
                        lblProgress.Text = "-";
                        pgbProgress.Style = ProgressBarStyle.Marquee;
                    }, null);
            try
            {
                // A download error is rethrown here, so extraction and deletion are skipped and
                // the message is shown.
                EnsureDownloadSuccess(e);
                Program.Updater.ExtractUpdate();
                Program.Updater.DeleteFile();
                RestartUpdate();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                // Otherwise the form stays open for the download that RestartUpdate may have
                // started, whose completion returns to this handler.
                if (e.Error != null || Program.Updater.IsCurrentSucess || Program.Updater.IsAttemptsSpent)
                {
                    Application.Exit();
                }
            }
        }

        void ShowError(string message)
        {
            MessageBox.Show("Обновление не удалось: " + message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void EnsureDownloadSuccess(AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
                throw e.Error;
        }


        private void Updater_ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            _context.Send(
                _ =>
                    {
                        // The bar keeps its default range of 0 to 100, so the percentage is
                        // assigned directly.
                        pgbProgress.Value = e.ProgressPercentage;
                        lblProgress.Text = e.ProgressPercentage + " %";
                    }, null);
        }
    }
}
