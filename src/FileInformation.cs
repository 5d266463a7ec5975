/*
 * Reads the string values of a file's version resource through the Win32 version API. The whole
 * resource is copied into a managed buffer, and its translation entry picks the language and code
 * page block. Each named value is then looked up inside that block.
 */
using System;
using System.Runtime.InteropServices;

namespace Diagnosis
{
    public partial class Tools
    {
        /// <summary>
        /// Reads the file's version resource. A file without one leaves every value as it was.
        /// </summary>
        private static unsafe void GetFileInformation(string FileName, ref string sProductVersion,
            ref string sCompanyName, ref string sFileDescription, ref string sFileVersion,
            ref string sInternalName, ref string sLegalCopyright, ref string sOriginalFileName,
            ref string sProductName)
        {
            int handle;
            int size = Win32Imports.GetFileVersionInfoSize(FileName, out handle);
            // A size of zero means the file has no version resource or could not be read, so the
            // caller's values stay untouched.
            if (size == 0)
                return;
            byte[] buffer = new byte[size];
            if (!Win32Imports.GetFileVersionInfo(FileName, handle, size, buffer))
                return;

            //The language and code page name the string table that holds the values
            string sBlock;
            // The buffer is pinned so that the pointer VerQueryValue returns into it stays valid
            // while it is read.
            fixed (byte* pinned = buffer)
            {
                short* translation;
                uint len;
                if (!Win32Imports.VerQueryValue(buffer, @"\VarFileInfo\Translation", out translation, out len))
                    return;
                // The first two shorts are the language and the code page; 0x0409 and 0x04B0 give
                // \StringFileInfo\040904B0\.
                sBlock = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\", (ushort)translation[0], (ushort)translation[1]);
            }

            sProductVersion = QueryVersionValue(buffer, sBlock + "ProductVersion");
            sCompanyName = QueryVersionValue(buffer, sBlock + "CompanyName");
            sFileDescription = QueryVersionValue(buffer, sBlock + "FileDescription");
            sFileVersion = QueryVersionValue(buffer, sBlock + "FileVersion");
            sInternalName = QueryVersionValue(buffer, sBlock + "InternalName");
            sLegalCopyright = QueryVersionValue(buffer, sBlock + "LegalCopyright");
            sOriginalFileName = QueryVersionValue(buffer, sBlock + "OriginalFilename");
            sProductName = QueryVersionValue(buffer, sBlock + "ProductName");
        }

        /// <summary>
        /// Looks up one value in a buffer filled by GetFileVersionInfo and returns an empty string
        /// when the block lacks it, so a missing key still overwrites the caller's value.
        /// </summary>
        private static unsafe string QueryVersionValue(byte[] buffer, string sSubBlock)
        {
            IntPtr pValue;
            uint len;
            fixed (byte* pinned = buffer)
                return Win32Imports.VerQueryValue(buffer, sSubBlock, out pValue, out len) ? Marshal.PtrToStringAnsi(pValue) : string.Empty;
        }
    }
}
