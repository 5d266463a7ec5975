using System;
using System.Runtime.InteropServices;

namespace Diagnosis
{
    // this class implementing the Win32 API, which please see the MSDN Library. 

    public class Win32Imports
    {

        // the GetFileVersionInfo and GetFileVersionInfoSize functions for managed code,
        // see http://www.pinvoke.net/default.aspx/version.GetFileVersionInfo for details.
        [DllImport("version.dll", EntryPoint = "GetFileVersionInfo")]
        public static extern bool GetFileVersionInfo(
                           string sFileName,
                           int handle,
                           int size,
                           byte[] infoBuffer
       );

        /// <summary>
        /// This returns 0 when the file has no version resource. The handle output is then ignored,
        /// and the returned size is what sizes the buffer passed to GetFileVersionInfo.
        /// </summary>
        [DllImport("version.dll", EntryPoint = "GetFileVersionInfoSize")]
        public static extern int GetFileVersionInfoSize(
                           string sFileName,
                           out int handle
       );

        // the VerQueryValue function for managed code,
        // see http://www.pinvoke.net/default.aspx/version.VerQueryValue for details.
        // pValue points into pBlock, so it is read while pBlock is pinned and is never freed.
        [DllImport("version.dll", EntryPoint = "VerQueryValue")]
        public static extern bool VerQueryValue(
                            byte[] pBlock,
                            string pSubBlock,
                            out IntPtr pValue,
                            out uint len
        );

        //Overload.
        //Use this function to return number values (but you may retrieve even string values).
        [DllImport("version.dll", EntryPoint = "VerQueryValue")]
        public static unsafe extern bool VerQueryValue(
                            byte[] pBlock,
                            string pSubBlock,
                            out short* pValue,
                            out uint len
        );



    }
}
