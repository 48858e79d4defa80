using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace McServer
{
    /// <summary>
    /// Main form: four server panels, each running listener.tcp on its own BackgroundWorker, and
    /// one Stop button for all of them.
    /// </summary>
    public class app : Form
    {
        // the sizes listener.tcp compares; anything else falls through to 10MB
        static readonly string[] fileSizes = { "100KB", "500KB", "1MB", "5MB", "10MB" };

        // one worker per server, bgwid 1 to 4 at index 0 to 3
        BackgroundWorker[] bgw = new BackgroundWorker[4];

        // labels addressed by listener.uiUpdate as bgwid * 10 + id
        // 1-   active clients, 2- cancellation msg, 3- error msg, 4- byte count
        Dictionary<int, Label> labels = new Dictionary<int, Label>();

        // shared by every server, so a cancel ends every session; replaced after each stop
        CancellationTokenSource cts = new CancellationTokenSource();

        public app()
        {
            Text = "McServer";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // listener raises UpdateLabel with no null check, so subscribe before any start
            listener.UpdateLabel += updateLabel;

            FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            for (int bgwid = 1; bgwid <= 4; bgwid++)
            {
                layout.Controls.Add(serverPanel(bgwid));
            }
            Button stop = new Button { Text = "Stop" };
            stop.Click += (s, e) => StopListener();
            layout.Controls.Add(stop);
            Controls.Add(layout);
        }

        // One "Server N" panel: ip, port, folder, file size, Start and the four labels.
        GroupBox serverPanel(int bgwid)
        {
            TextBox ip = new TextBox { Text = "127.0.0.1" };
            TextBox port = new TextBox { Text = (8000 + bgwid).ToString() };
            TextBox folder = new TextBox { Text = Directory.GetCurrentDirectory(), Width = 300 };
            ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            size.Items.AddRange(fileSizes);
            size.SelectedIndex = 0;
            Button start = new Button { Text = "Start" };

            FlowLayoutPanel row = new FlowLayoutPanel { Location = new Point(3, 16), AutoSize = true };
            row.Controls.AddRange(new Control[] {
                new Label { Text = "IP", AutoSize = true }, ip, new Label { Text = "Port", AutoSize = true }, port,
                new Label { Text = "Folder", AutoSize = true }, folder, size, start });
            row.SetFlowBreak(start, true);
            for (int id = 1; id <= 4; id++)
            {
                labels[bgwid * 10 + id] = new Label { AutoSize = true };
                row.Controls.Add(labels[bgwid * 10 + id]);
            }

            // the panel's values and the current token are read here, on the UI thread
            BackgroundWorker worker = bgw[bgwid - 1] = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += (s, e) =>
            {
                object[] values = (object[])e.Argument;
                listener.tcp(bgwid, (string)values[0], (string)values[1], (string)values[2], (string)values[3],
                        worker, e, (CancellationTokenSource)values[4]);
            };
            start.Click += (s, e) =>
            {
                // nothing happens while this server is running
                if (worker.IsBusy)
                {
                    return;
                }
                labels[bgwid * 10 + 2].Text = "";
                labels[bgwid * 10 + 3].Text = "";
                worker.RunWorkerAsync(new object[] { ip.Text, port.Text, folder.Text, size.Text, cts });
            };

            GroupBox panel = new GroupBox { Text = "Server " + bgwid, AutoSize = true };
            panel.Controls.Add(row);
            return panel;
        }

        // Raised from worker and session threads; the label is set on the UI thread without waiting.
        void updateLabel(string updateLabelDesc, int updateLabelID)
        {
            BeginInvoke((Action)(() => labels[updateLabelID].Text = updateLabelDesc));
        }

        // Cancels every running worker, then the shared token that wakes their listening loops and
        // ends every session; a new token serves the next Start.
        void StopListener()
        {
            foreach (BackgroundWorker worker in bgw)
            {
                if (worker.IsBusy)
                {
                    worker.CancelAsync();
                }
            }
            cts.Cancel();
            cts = new CancellationTokenSource();
        }
    }
}
