using PollerUI.Business;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PollerUI
{
    /// <summary>
    /// Shows the scans and WOL commands of poller.db, read again on every timer tick, and sets a
    /// running scan to "Stopping", which the service reads as a stop.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly DataGridView scanGrid = NewGrid();
        private readonly DataGridView wolGrid = NewGrid();
        private readonly Button stopButton = new Button { Text = "Stop scan", Dock = DockStyle.Bottom };
        private readonly Timer refreshTimer = new Timer { Interval = 5000 };

        public MainForm()
        {
            Text = "Poller";
            Size = new Size(1000, 600);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(new GroupBox { Text = "Scans", Dock = DockStyle.Fill, Controls = { scanGrid } });
            split.Panel2.Controls.Add(new GroupBox { Text = "Wake-on-LAN commands", Dock = DockStyle.Fill, Controls = { wolGrid } });
            Controls.Add(split);
            Controls.Add(stopButton);
            stopButton.Click += StopButton_Click;
            refreshTimer.Tick += (sender, e) => RefreshGrids();
            Load += (sender, e) => { RefreshGrids(); refreshTimer.Start(); };
        }

        private static DataGridView NewGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
        }

        /// <summary>
        /// Without poller.db, Shared has logged the error and dbManager is null; the grids stay
        /// empty. The selected scan stays selected.
        /// </summary>
        private void RefreshGrids()
        {
            if (Shared.dbManager == null)
                return;
            int selectedScanId = (scanGrid.CurrentRow?.DataBoundItem as DiscoverySummary)?.ScanId ?? 0;
            scanGrid.DataSource = Shared.dbManager.GetDiscoverySummary();
            wolGrid.DataSource = Shared.dbManager.GetWolDetail();
            scanGrid.AutoResizeColumns();
            wolGrid.AutoResizeColumns();
            foreach (DataGridViewRow row in scanGrid.Rows)
            {
                if (((DiscoverySummary)row.DataBoundItem).ScanId == selectedScanId)
                    scanGrid.CurrentCell = row.Cells[0];
            }
        }

        /// <summary>
        /// Only a scan that is "In Progress" can be stopped. The service turns "Stopping" into
        /// "Stop" on its next progress update.
        /// </summary>
        private void StopButton_Click(object sender, EventArgs e)
        {
            DiscoverySummary scan = scanGrid.CurrentRow?.DataBoundItem as DiscoverySummary;
            if (scan == null || scan.Status != "In Progress")
                return;
            scan.Status = "Stopping";
            Shared.dbManager.UpdateDiscoverySummary(scan);
            Shared.Logger.Info("Stop requested for scan : " + scan.ScanName);
            RefreshGrids();
        }
    }
}
