/*
 * Checks the evaluation against a prepared environment of registry keys, files written into the
 * program's folder and an optional version index. The resulting tables are compared with values
 * taken from the file system and from FileVersionInfo.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Diagnosis.Tests
{
    // The runner starts from the test output folder, which is the program's folder for these tests.
    public class ToolsTests
    {
        /// <summary>
        /// These names are in the same order as the FileVersionInfo properties compared in the
        /// directory test.
        /// </summary>
        static readonly string[] VersionColumns = { "ProductVersion", "CompanyName", "FileDescription",
            "FileVersion", "InternalName", "LegalCopyright", "OriginalFileName", "ProductName" };

        static string Beside(string name)
        {
            return Path.Combine(Application.StartupPath, name);
        }

        [Fact]
        public void SoftwareInstalledFollowsTheRegistryAndTheShippedComponents()
        {
            // An Excel.Application key with a CLSID subkey under HKEY_CLASSES_ROOT is enough for
            // Excel to count as installed; no Excel 2003 key is made, so that check stays false.
            Registry.ClassesRoot.CreateSubKey(@"Excel.Application\CLSID").Close();
            Assert.True(Tools.Is_ApplicationExists(Tools.ExternalApplication.Excel));
            Assert.False(Tools.Is_ApplicationExists(Tools.ExternalApplication.Excel_2003));

            DataTable table = Tools.EvaluateComputer().Tables["SoftwareInstalled"];
            Assert.Equal(new[] { "AutoCAD", "AutoCAD 2004", "AutoVue 19", "Excel", "Excel 2003", "Outlook",
                "Outlook 2003", "Word", "Word 2003", "MS Project", "MS Project 2003", "MS Report Viewer",
                "Acrobat Professional 6.0" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Application"]));
            // Each row holds the installed flag, the application name and a warning that is filled
            // only when the application is missing; row 3 is Excel and row 4 is Excel 2003.
            Assert.Equal(new object[] { true, "Excel", "" }, table.Rows[3].ItemArray);
            Assert.Equal(new object[] { false, "Excel 2003", "Template mapping with Excel will fail" }, table.Rows[4].ItemArray);
            // Report Viewer counts as installed because its component ships beside the program;
            // Acrobat Professional 6.0 does not.
            Assert.Equal(true, table.Rows[11]["Installed"]);
            Assert.Equal(false, table.Rows[12]["Installed"]);
        }

        [Fact]
        public void EvaluationWritesTheAcrobatInteropOnlyWhenAbsent()
        {
            string interop = Beside("Interop.Acrobat.dll");
            // Deleting the file first makes the evaluation write the embedded interop resource;
            // the second run, over three arbitrary bytes, shows that an existing file is kept as
            // it is.
            File.Delete(interop);
            Tools.EvaluateComputer();
            Assert.Equal(Properties.Resources.Interop_Acrobat, File.ReadAllBytes(interop));

            File.WriteAllBytes(interop, new byte[] { 1, 2, 3 });
            Tools.EvaluateComputer();
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(interop));
            File.Delete(interop);
        }

        [Fact]
        public void MainFormShowsEveryEvaluationTable()
        {
            using (MainForm form = new MainForm())
            {
                Assert.Equal(Tools.ApplicationName, form.Text);
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                // The tabs must match the evaluation's tables by name and order, and each must
                // hold one read-only grid bound to the table of that name.
                Assert.Equal(Tools.EvaluateComputer().Tables.Cast<DataTable>().Select(t => t.TableName),
                    tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                foreach (TabPage page in tabs.TabPages)
                {
                    DataGridView grid = page.Controls.OfType<DataGridView>().Single();
                    Assert.True(grid.ReadOnly);
                    Assert.Equal(page.Text, ((DataTable)grid.DataSource).TableName);
                }
            }
        }

        [Fact]
        public void DirectoryInfoListsEveryFileWithItsVersionDetails()
        {
            // A text file in a sub folder has no version resource, so its row keeps empty version
            // values while Path gives its full location.
            Directory.CreateDirectory(Beside("sub"));
            File.WriteAllText(Beside("sub/plain.txt"), "no version resource");

            DataRow[] rows = Tools.EvaluateComputer().Tables["DirectoryInfo"].Select();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Beside("Diagnosis.exe"));
            DataRow exe = rows.Single(r => (string)r["FileName"] == "Diagnosis.exe");
            Assert.Equal(new[] { info.ProductVersion, info.CompanyName, info.FileDescription, info.FileVersion,
                info.InternalName, info.LegalCopyright, info.OriginalFilename, info.ProductName },
                VersionColumns.Select(c => exe[c]));
            // This keeps the comparison from passing only because the executable also lacks
            // version data.
            Assert.NotEqual("", info.ProductVersion);

            DataRow plain = rows.Single(r => (string)r["FileName"] == "plain.txt");
            Assert.Equal(Beside("sub/plain.txt"), plain["Path"]);
            Assert.All(VersionColumns, c => Assert.Equal("", plain[c]));
        }

        [Fact]
        public void VersionIndexMarksTheListedComponents()
        {
            DataSet index = new DataSet("Versions");
            index.Tables.Add("Component").Columns.Add("VI_COMPONENT", typeof(string));
            index.Tables[0].Rows.Add("Diagnosis.exe");
            index.Tables[0].Rows.Add("Missing.dll");
            // Writing the schema keeps the single Component table and its VI_COMPONENT column when
            // the index is read back.
            index.WriteXml(Beside("Version.xml"), XmlWriteMode.WriteSchema);

            DataTable table = Tools.EvaluateComputer().Tables["VersionIndex"];
            File.Delete(Beside("Version.xml"));
            Assert.Equal("Exists", table.Columns[0].ColumnName);
            Assert.Equal(new object[] { true, "Diagnosis.exe", FileVersionInfo.GetVersionInfo(Beside("Diagnosis.exe")).ProductVersion },
                table.Rows[0].ItemArray);
            // A listed file that is absent gets Exists false and an empty version.
            Assert.Equal(new object[] { false, "Missing.dll", "" }, table.Rows[1].ItemArray);
            // Without Version.xml the evaluation holds two tables, so VersionIndex appears only
            // when the index exists.
            Assert.Equal(2, Tools.EvaluateComputer().Tables.Count);

            // An index of any other shape than one table is left out.
            index.Tables.Add("Other");
            index.WriteXml(Beside("Version.xml"), XmlWriteMode.WriteSchema);
            Assert.Equal(2, Tools.EvaluateComputer().Tables.Count);
            File.Delete(Beside("Version.xml"));
        }
    }
}
