/*
 * Builds a diagnostic snapshot of the local machine as a DataSet. EvaluateComputer drives the
 * work: it first extracts the embedded Acrobat interop assembly next to the executable, then
 * creates a table of external applications and a table of files. It asks Is_ApplicationExists
 * about each known application through RetriveInstalledApplicationDetails, which also records a
 * message describing what fails when that application is absent. It then walks the startup folder
 * recursively with PopulateDirectoryInfo. If a Version.xml file is present, its table is extended
 * by AppendInternalVersion with an existence flag and a product version for each listed component.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Data;
using System.IO;
using Microsoft.Win32;
using Microsoft.Reporting.WinForms;
using Diagnosis.Properties;

namespace Diagnosis
{
    /// <summary>	
    /// Common tasks that need to be performed in most forms  
    /// </summary>
    public partial class Tools
    {
        #region "Private members"

        /// <summary>
        /// Column names shared by the code that creates the tables and the code that fills their
        /// rows. A name changed here changes the column in both places, so the columns of the
        /// returned DataSet stay in step with the rows written into them.
        /// </summary>
        private class EvaluationColumns
        {
            public const string Application = "Application";
            public const string Installed = "Installed";
            public const string Impact = "ImpactIfAbsent";

            public const string FileName = "FileName";
            public const string Path = "Path";
            public const string Attributes = "Attributes";
            public const string ProductVersion = "ProductVersion";            
            public const string CompanyName = "CompanyName";
            public const string CreationTime = "CreationTime";              
            public const string FileDescription = "FileDescription";
            public const string FileVersion = "FileVersion";
            public const string InternalName = "InternalName";
            public const string LegalCopyright = "LegalCopyright";
            public const string OriginalFileName = "OriginalFileName";
            public const string ProductName = "ProductName";                                  
        }

        #endregion

        #region "Public members"

        //External applications that can be checked for existence
        public enum ExternalApplication
        {
            /// <summary>
            /// Each member here has a matching call in EvaluateComputer and a matching message in
            /// ApplicationAbsentImpact. A new member with no case in Is_ApplicationExists falls
            /// through to the empty-subkey lookup described below.
            /// </summary>
            AutoVue19,
            AutoCAD,
            AutoCAD_2004,
            OutLook,
            OutLook_2003,
            Word,
            Word_2003,
            Excel,
            Excel_2003,
            MSProject,
            MSProject_2003,
            MSReportViewer,
            Acrobat
        }

        /// <summary>
        /// Public and mutable. Inside RetriveInstalledApplicationDetails, a parameter with the same
        /// name hides this field.
        /// </summary>
        public static string ApplicationName = "Wrench EPC Diagnosis";

        /// <summary>
        /// Checks for the existence of provided external application.
        /// </summary>
        /// <param name="ExternalApplicationName">
        /// External application to be checked for existence on the local machine.
        /// </param>
        /// <returns>true if provided application exists</returns>        
        public static bool Is_ApplicationExists(ExternalApplication ExternalApplicationName)
        {
            // Any exception raised in this block, including one thrown when the report viewer or
            // Acrobat probe is entered, ends in the catch and gives false.
            try
            {
                string subKeyName = string.Empty;
                switch (ExternalApplicationName)
                {
                    // Most applications are detected by looking for the CLSID subkey under their
                    // ProgID in HKEY_CLASSES_ROOT. Keys ending in ".11" or ".16" look for one
                    // numbered registration, while the keys without a number look for any
                    // registration.
                    case ExternalApplication.AutoCAD:
                        subKeyName = "AutoCAD.Application\\CLSID\\";
                        break;
                    case ExternalApplication.AutoCAD_2004:
                        subKeyName = "AutoCAD.Application.16\\CLSID\\";
                        break;
                    case ExternalApplication.AutoVue19:
                        subKeyName = "AUTOVUEX.AutoVueXCtrl.1\\CLSID\\";
                        break;
                    case ExternalApplication.Excel:
                        subKeyName = "Excel.Application\\CLSID\\";
                        break;
                    case ExternalApplication.Excel_2003:
                        subKeyName = "Excel.Application.11\\CLSID\\";
                        break;
                    case ExternalApplication.OutLook:
                        subKeyName = "Outlook.Application\\CLSID\\";
                        break;
                    case ExternalApplication.OutLook_2003:
                        subKeyName = "Outlook.Application.11\\CLSID\\";
                        break;
                    case ExternalApplication.Word:
                        subKeyName = "Word.Application\\CLSID\\";
                        break;
                    case ExternalApplication.Word_2003:
                        subKeyName = "Word.Application.11\\CLSID\\";
                        break;
                    case ExternalApplication.MSProject:
                        subKeyName = "MSProject.Application\\CLSID";
                        break;
                    case ExternalApplication.MSProject_2003:
                        subKeyName = "MSProject.Application.11\\CLSID";
                        break;     
                    case ExternalApplication.MSReportViewer:
                        // The report viewer and Acrobat are not found through the registry. They
                        // are probed by creating their objects. The finally block still runs on
                        // these early returns, and any exception from reverting there is ignored.
                        return IsReportViewerExists();
                    case ExternalApplication.Acrobat:
                        return IsAcrobatExists();
                   }

                //Assert RegistryPermission for the current scope
                try
                {
                    // If the assert is refused, the exception is swallowed and the registry is
                    // read with whatever permission the caller already has.
                    new RegistryPermission(PermissionState.Unrestricted).Assert();
                }
                catch
                {
                }
                // An enum value with no case leaves subKeyName empty, and opening an empty
                // subkey name returns the root itself, which reports true.
                using (RegistryKey subKey = Registry.ClassesRoot.OpenSubKey(subKeyName))
                    return (subKey != null);
            }
            catch
            {
                // A lookup that fails, for example because it is denied, is reported the same way
                // as an application that is missing.
                return false;
            }
            finally
            {
                try
                {
                    // Ending the assert in finally keeps the raised registry permission from
                    // lasting past this call, whatever path the method leaves by.
                    RegistryPermission.RevertAssert();
                }
                catch
                {
                }
            }
        }

        //Routine used to take the deployment directory scan and then return the dataset
        public static DataSet EvaluateComputer()
        {
            //Before perfoming any evalution add the Acrobat interop assembly so that we can query
            //Acrobat functionality
            string InteropFile = Application.StartupPath + @"\Interop.Acrobat.dll";
            // IsAcrobatExists uses types from this interop assembly, so the file has to be in
            // place before that probe runs. An existing file is kept as it is and not replaced. A
            // failed write throws to the caller before any table is built.
            if (!File.Exists(InteropFile))
                File.WriteAllBytes(InteropFile, Resources.Interop_Acrobat);
            
            //Create the dataset that holds the evaluation tables
            DataSet InformationDataSet = new DataSet("ComputerEvaluationResult");
            // One row is added per application: the Installed flag, a display name, and the impact
            // text, which is empty when the application is present.
            DataTable SoftwareInstalled = new DataTable("SoftwareInstalled");
            SoftwareInstalled.Columns.Add(EvaluationColumns.Installed, typeof(bool));
            SoftwareInstalled.Columns.Add(EvaluationColumns.Application, typeof(string));
            SoftwareInstalled.Columns.Add(EvaluationColumns.Impact, typeof(string));
            InformationDataSet.Tables.Add(SoftwareInstalled);
            
            //Create directory information table
            DataTable DirectoryInformation = new DataTable("DirectoryInfo");
            // One row per file under the startup folder. Path holds the full path, and FileName
            // holds only the name part.
            DirectoryInformation.Columns.Add(EvaluationColumns.FileName, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.ProductVersion, typeof(string));
            DirectoryInformation.Columns.Add(EvaluationColumns.Attributes, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.CreationTime, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.CompanyName, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.FileDescription, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.FileVersion, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.InternalName, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.LegalCopyright, typeof(string));            
            DirectoryInformation.Columns.Add(EvaluationColumns.OriginalFileName, typeof(string));
            DirectoryInformation.Columns.Add(EvaluationColumns.ProductName, typeof(string));
            DirectoryInformation.Columns.Add(EvaluationColumns.Path, typeof(string));
            InformationDataSet.Tables.Add(DirectoryInformation);

            //Traverse through the list of applications being searched
            //this will provide snippet information of the desired applications installed 
            //on the computer on which the program is being executed ...
            RetriveInstalledApplicationDetails("AutoCAD", ExternalApplication.AutoCAD, ref SoftwareInstalled);
            // Each of the 13 enum members is checked exactly once, and rows appear in the order of
            // these calls.
            RetriveInstalledApplicationDetails("AutoCAD 2004", ExternalApplication.AutoCAD_2004, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("AutoVue 19", ExternalApplication.AutoVue19, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Excel", ExternalApplication.Excel, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Excel 2003", ExternalApplication.Excel_2003, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Outlook", ExternalApplication.OutLook, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Outlook 2003", ExternalApplication.OutLook_2003, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Word", ExternalApplication.Word, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Word 2003", ExternalApplication.Word_2003, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("MS Project", ExternalApplication.MSProject, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("MS Project 2003", ExternalApplication.MSProject_2003, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("MS Report Viewer", ExternalApplication.MSReportViewer, ref SoftwareInstalled);
            RetriveInstalledApplicationDetails("Acrobat Professional 6.0", ExternalApplication.Acrobat, ref SoftwareInstalled);

            //Traverse through the start directory to get snippet information of files installed
            PopulateDirectoryInfo(Application.StartupPath, ref DirectoryInformation);

            //See if version informatin file is present in exe location
            string VersionXmlFile = Application.StartupPath + "\\" + "Version.xml";
            // Version.xml is optional. It is read with its inline schema, and it is used only if
            // it yields exactly one table. An unreadable file throws out of this method.
            if (File.Exists(VersionXmlFile))
            {
                DataSet oDsTemp = new DataSet();
                oDsTemp.ReadXml(VersionXmlFile, XmlReadMode.ReadSchema);
                if (oDsTemp != null && oDsTemp.Tables.Count == 1)
                {                    
                    // The table is changed in place before it is copied. The copy is needed
                    // because a DataTable can belong to only one DataSet, and adding oDsTemp's own
                    // table here would throw.
                    AppendInternalVersion(ref oDsTemp);
                    InformationDataSet.Tables.Add(oDsTemp.Tables[0].Copy());
                }
            }

            //Accept all the changes in data set
            InformationDataSet.AcceptChanges();

            //Return the dataset to caller
            return InformationDataSet;
        }

        #endregion

        #region "Private functions"

        /// <summary>
        /// Loads a the report viewer control to know if 
        /// the same exists or not
        /// </summary>
        /// <returns>boolean indicating whether report viewer exists or not</returns>
        private static bool IsReportViewerExists()
        {
            // If the report viewer assembly cannot be loaded, the error may come up as this method
            // is entered, before this try. In that case it is caught by Is_ApplicationExists
            // instead, with the same false result.
            try
            {
                // Creating the control succeeds only when the report viewer assembly can be
                // loaded. The instance is released at once because it is only a probe.
                ReportViewer oView = new ReportViewer();
                oView.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Returns true only if all three Acrobat ProgIDs are registered and each object can be
        /// created and cast to its interop interface. If a ProgID is not registered,
        /// GetTypeFromProgID returns null, so Activator.CreateInstance throws and the result is
        /// false.
        /// </summary>
        static bool IsAcrobatExists()
        {
            try
            {
                Type oAcroAppType = Type.GetTypeFromProgID("AcroExch.App");
                Type oAcroAVDocType = Type.GetTypeFromProgID("AcroExch.AVDoc");
                Type oAcroPDDocType = Type.GetTypeFromProgID("AcroExch.PDDoc");

                // The cast throws InvalidCastException if the registered object does not offer the
                // expected interface, which also gives false.
                Acrobat.CAcroApp oCAcroApp = (Acrobat.CAcroApp)Activator.CreateInstance(oAcroAppType);
                Acrobat.CAcroAVDoc oCAcroAVDoc = (Acrobat.CAcroAVDoc)Activator.CreateInstance(oAcroAVDocType);
                Acrobat.CAcroPDDoc oCAcroPDDoc = (Acrobat.CAcroPDDoc)Activator.CreateInstance(oAcroPDDocType);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds exactly one row per call. For example, if Word_2003 is absent, the row holds "Word
        /// 2003", Installed false and "Template mapping with Word will fail".
        /// </summary>
        private static void RetriveInstalledApplicationDetails(string ApplicationName, ExternalApplication eExternalApplication, ref DataTable SoftwareInstalled)
        {
            //Check for the existence of external applications
            DataRow DataRow = SoftwareInstalled.NewRow();
            // This is the parameter, which hides the static ApplicationName field of the same
            // name.
            DataRow[EvaluationColumns.Application] = ApplicationName;
            bool IsAppInstalled = Is_ApplicationExists(eExternalApplication);
            DataRow[EvaluationColumns.Installed] = IsAppInstalled;
            //If provided application is absent then display an impact
            DataRow[EvaluationColumns.Impact] = (IsAppInstalled ? string.Empty : ApplicationAbsentImpact(eExternalApplication));
            SoftwareInstalled.Rows.Add(DataRow);
        }

        /// <summary>
        /// Gives an empty string for any value without a case. Every current enum member has a
        /// case.
        /// </summary>
        private static string ApplicationAbsentImpact(ExternalApplication eExternalApplication)
        {
            try
            {
                switch (eExternalApplication)
                {
                    case ExternalApplication.Acrobat:
                        return "Read embedded annotation comments will fail";
                    case ExternalApplication.AutoCAD:
                        return "View drawing files (.DWG) in native application may fail";
                    case ExternalApplication.AutoCAD_2004:
                        return "Template mapping with AutoCAD will fail";
                    case ExternalApplication.AutoVue19:
                        return "View drawing files in WRENCH viewer will fail";
                    case ExternalApplication.Excel:
                        return "View spreadsheets (.XLS) in native application may fail";
                    case ExternalApplication.Excel_2003:
                        return "Template mapping with Excel will fail";
                    case ExternalApplication.MSProject:
                        return "Export to MS project may not work";
                    case ExternalApplication.MSProject_2003:
                        return "Task import from MS project will fail";
                    case ExternalApplication.MSReportViewer:
                        return "You may not be able to view reports generated by WRENCH";
                    case ExternalApplication.OutLook:
                        return "Sending mails through Outlook will fail and drag-drop correspondance will fail";
                    case ExternalApplication.OutLook_2003:
                        return "Sending mails through Outlook and drag-drop correspondance will fail";
                    case ExternalApplication.Word:
                        return "View documents (.DOC) in native application may fail";
                    case ExternalApplication.Word_2003:
                        return "Template mapping with Word will fail";
                    default:
                        return string.Empty;                        
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Depends on the loaded table having a VI_COMPONENT column; if it is missing, reading it
        /// throws out to EvaluateComputer's caller. If the table already has a ProductVersion or
        /// Installed column, the Add calls throw DuplicateNameException.
        /// </summary>
        private static void AppendInternalVersion(ref DataSet oDsTemp)
        {            
            //Before appending check version information
            if (oDsTemp == null || oDsTemp.Tables.Count != 1)
                return;
            //ok now append the data into our dataset
            oDsTemp.Tables[0].Columns.Add(EvaluationColumns.ProductVersion, typeof(string));
            // The flag is put first so that it leads the table's columns. It is added under the
            // Installed name so the loop below can fill it, and it is renamed only once the loop
            // is done.
            DataColumn dc = oDsTemp.Tables[0].Columns.Add(EvaluationColumns.Installed, typeof(bool));
            dc.SetOrdinal(0);

            //Now get the details associated with the version 
            //of existing file on the desired directory            
            foreach (DataRow row in oDsTemp.Tables[0].Rows)
            {
                // Component names are taken as relative to the executable's folder. For example, a
                // value of "sub\a.dll" is checked at StartupPath\sub\a.dll.
                string FileName = Application.StartupPath + "\\" + row["VI_COMPONENT"].ToString();
                if (File.Exists(FileName))
                {
                    // If reading version info fails, the file still counts as installed, with an
                    // empty ProductVersion.
                    try
                    {
                        string sProductVersion = string.Empty;
                        string sCompanyName = string.Empty;
                        string sFileDescription = string.Empty;
                        string sFileVersion = string.Empty;
                        string sInternalName = string.Empty;
                        string sLegalCopyright = string.Empty;
                        string sOriginalFileName = string.Empty;
                        string sProductName = string.Empty;

                        // Only the product version is kept for this table. The other values are
                        // read into locals and then dropped.
                        GetFileInformation(FileName, ref sProductVersion, ref sCompanyName,
                            ref sFileDescription, ref sFileVersion, ref sInternalName,
                            ref sLegalCopyright, ref sOriginalFileName, ref sProductName);

                        row[EvaluationColumns.ProductVersion] = sProductVersion;
                        row[EvaluationColumns.Installed] = true;
                    }
                    catch
                    {
                        row[EvaluationColumns.ProductVersion] = string.Empty;
                        row[EvaluationColumns.Installed] = true;
                    }
                }
                else
                {
                    row[EvaluationColumns.ProductVersion] = string.Empty;
                    row[EvaluationColumns.Installed] = false;
                }
            }

            // The rename must come after the loop, because the rows above write to this column by
            // its Installed name.
            dc.ColumnName = "Exists";
            // The table leaves as "VersionIndex", so it sits beside the two tables
            // EvaluateComputer created without a name clash.
            oDsTemp.Tables[0].TableName = "VersionIndex";
            // The rows are marked unchanged before EvaluateComputer copies the table, so the copy
            // carries no pending edits.
            oDsTemp.AcceptChanges();
        }

        /// <summary>
        /// Adds rows to the table it is given and never clears it. Calling it twice for the same
        /// folder lists every file twice.
        /// </summary>
        private static void PopulateDirectoryInfo(string DirectoryName, ref DataTable DirectoryInformation)
        {
            // Files are listed before subfolders are walked, so each folder's files come before
            // those of its children. Any unreadable folder throws and aborts the whole scan.
            //get the files
            foreach (string f in Directory.GetFiles(DirectoryName))
            {
                // The row is filled completely before Rows.Add, so the table never holds a
                // half-filled entry.
                DataRow row = DirectoryInformation.NewRow();
                //set the filename, path and attributes
                row[EvaluationColumns.FileName] = Path.GetFileName(f);
                // The path is built from the folder given to this call. Starting from
                // Application.StartupPath, it is a full path, which also lists the interop
                // assembly written earlier by EvaluateComputer.
                row[EvaluationColumns.Path] = f;
                // The flags are stored as text, for example "ReadOnly, Archive", not as a number.
                row[EvaluationColumns.Attributes] = File.GetAttributes(f).ToString();
                // The creation time is local time, converted to text in the current culture, so
                // its format depends on the machine's regional settings.
                row[EvaluationColumns.CreationTime] = File.GetCreationTime(f).ToString();

                //Initilize all file infomration in string variables frame
                string sProductVersion = string.Empty;
                string sCompanyName = string.Empty;
                string sFileDescription = string.Empty;
                string sFileVersion = string.Empty;
                string sInternalName = string.Empty;
                string sLegalCopyright = string.Empty;
                string sOriginalFileName = string.Empty;
                string sProductName = string.Empty;

                //Populate file info
                GetFileInformation(f, ref sProductVersion, ref sCompanyName,
                    ref sFileDescription, ref sFileVersion, ref sInternalName,
                    ref sLegalCopyright, ref sOriginalFileName, ref sProductName);

                // Unlike AppendInternalVersion, this method catches nothing from
                // GetFileInformation. An exception there ends the whole directory scan and
                // propagates out of EvaluateComputer.
                row[EvaluationColumns.ProductVersion] = sProductVersion;
                row[EvaluationColumns.CompanyName] = sCompanyName;
                row[EvaluationColumns.FileDescription] = sFileDescription;
                row[EvaluationColumns.FileVersion] = sFileVersion;
                row[EvaluationColumns.InternalName] = sInternalName;
                row[EvaluationColumns.LegalCopyright] = sLegalCopyright;
                row[EvaluationColumns.OriginalFileName] = sOriginalFileName;
                row[EvaluationColumns.ProductName] = sProductName;

                //Now add new row in DirectoryInfor
                DirectoryInformation.Rows.Add(row);            
            }

            //now get the directories and recurse through it
            // This recurses with no depth limit. A directory link that points back to an ancestor
            // would repeat without end.
            foreach (string directory in Directory.GetDirectories(DirectoryName))
                PopulateDirectoryInfo(directory, ref DirectoryInformation);
        }
        #endregion
    }
}
