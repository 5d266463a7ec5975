/*
 * Starts the program with one window that runs a computer evaluation once, while the window is
 * built, and shows each resulting table read-only in its own tab named after the table.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace Diagnosis
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for its COM-based
        /// features.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Shows every table of one computer evaluation, a tab per table.
    /// </summary>
    class MainForm : Form
    {
        public MainForm()
        {
            Text = Tools.ApplicationName;
            TabControl Tabs = new TabControl();
            Tabs.Dock = DockStyle.Fill;
            foreach (DataTable Table in Tools.EvaluateComputer().Tables)
            {
                DataGridView Grid = new DataGridView();
                Grid.Dock = DockStyle.Fill;
                Grid.ReadOnly = true;
                Grid.DataSource = Table;
                TabPage Page = new TabPage(Table.TableName);
                Page.Controls.Add(Grid);
                Tabs.TabPages.Add(Page);
            }
            Controls.Add(Tabs);
        }
    }
}
