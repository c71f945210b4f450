/*
 * Wraps the Win32 ANSI private-profile functions to read, write and delete INI sections and keys.
 * Each reader first fills a string with null characters and passes it by reference so the native
 * call writes into it. It then cuts that string to the length the call returns. Name lists come
 * back as names each ended by a null character, and the count helpers tally those nulls. A missing
 * file, section or key gives an empty string or zero rather than an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIRONO.Launcher
{
    public class IniFileAction
    {
        /// <summary>
        /// 删除一个节
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sIniFileName"></param>
        public static void DeleteSection(string sSection, string sIniFileName)
        {
            // A null key makes WritePrivateProfileString delete the whole section.
            string sKey = null;
            string sValue = null;
            WritePrivateProfileString(ref sSection, ref sKey, ref sValue, ref sIniFileName);
        }
        /// <summary>
        /// 删除一个节中的某个键
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sKey"></param>
        /// <param name="sIniFileName"></param>
        public static void DeleteSectionKey(string sSection, string sKey, string sIniFileName)
        {
            // A null value deletes only this key and leaves the rest of the section.
            string sValue = null;
            WritePrivateProfileString(ref sSection, ref sKey, ref sValue, ref sIniFileName);
        }
        /// <summary>
        /// 返回ini文件的所有节
        /// </summary>
        /// <param name="IniFileName"></param>
        /// <returns></returns>
        public static string GetIniAllSection(string sIniFileName)
        {
            // The buffer holds 10,240 characters, and the API truncates a longer list of section
            // names to fit.
            string returnValue = new string((char)0, 1024 * 10);

            string sSection = null;
            string sKey = null;
            string sDefault = "";

            // A null section asks for the names of all sections. For sections app and net the
            // buffer gets app, a null, net, a null and a final null, and intLen is 8.
            int intLen = GetPrivateProfileString(ref sSection, ref sKey, ref sDefault, ref returnValue, 1024 * 10, ref sIniFileName);

            string tmp = returnValue.Substring(0, intLen);

            // Trimming the trailing nulls leaves the names separated by single null characters. An
            // empty file gives an empty string.
            return tmp.TrimEnd(new char[] { '\0' });

        }
        /// <summary>
        /// 返回ini文件某个节所有的Key
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sIniFileName"></param>
        /// <returns></returns>
        public static string GetIniSectionAllKey(string sSection, string sIniFileName)
        {
            string returnValue = new string((char)0, 1024);

            string sKey = null;
            string sDefault = "";

            // A null key asks for every key name in sSection, capped by the 1,024-character
            // buffer.
            int intLen = GetPrivateProfileString(ref sSection, ref sKey, ref sDefault, ref returnValue, 1024, ref sIniFileName);

            string tmp = returnValue.Substring(0, intLen);

            return tmp.TrimEnd(new char[] { '\0' });

        }
        /// <summary>
        /// 获得节的数量
        /// </summary>
        /// <param name="sIniFileName"></param>
        /// <returns></returns>
        public static int GetIniSectionCount(string sIniFileName)
        {
            string returnValue = new string((char)0, 1024);

            string sSection = null;
            string sKey = null;
            string sDefault = "";

            int intLen = GetPrivateProfileString(ref sSection, ref sKey, ref sDefault, ref returnValue, 1024, ref sIniFileName);
            // For sections app and net, the substring of length 8 keeps two nulls, so the count is
            // 2.
            return wordCount(returnValue.Substring(0, intLen));
        }
        /// <summary>
        /// Counts the null characters. Each returned name ends in one, so the result equals the
        /// number of names, and an empty string gives zero.
        /// </summary>
        private static int wordCount(string str)
        {
            int num = 0;
            int index = -1;
            // Each search starts one past the previous match, so every null is counted exactly
            // once.
            while ((index = str.IndexOf("\0", index + 1)) >= 0)
            {
                num++;
            }
            return num;
        }
        /// <summary>
        /// 返回某个节中某个Key的Value
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sKey"></param>
        /// <param name="sIniFileName"></param>
        /// <returns></returns>
        public static string GetIniSectionKey(string sSection, string sKey, string sIniFileName)
        {
            // The buffer holds 255 characters, so a longer value comes back truncated.
            string returnValue = new string((char)0, 255);
            string sDefault = "";
            // The empty default makes a missing section or key return an empty string.
            int intLen = GetPrivateProfileString(ref sSection, ref sKey, ref sDefault, ref returnValue, returnValue.Length, ref sIniFileName);
            string value = returnValue.Substring(0, intLen).Replace("\0", "");
            return value;
        }
        /// <summary>
        /// 返回ini文件中某一节的key数值数量
        /// </summary>
        /// <param name="sIniFileName"></param>
        /// <returns></returns>
        public static int GetIniSectionKeyCount(string sSection, string sIniFileName)
        {
            string returnValue = new string((char)0, 1024);
            string sKey = null;
            string sDefault = "";
            int intLen = GetPrivateProfileString(ref sSection, ref sKey, ref sDefault, ref returnValue, 1024, ref sIniFileName);

            // Counts key names the same way GetIniSectionCount counts sections.
            return wordCount(returnValue.Substring(0, intLen));
        }
        /// <summary>
        /// 设置Ini段的所有Key
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sAllKey"></param>
        /// <param name="sIniFileName"></param>
        public static void SetIniSectionAllKey(string sSection, string sAllKey, string sIniFileName)
        {
            // Entries are key=value strings separated by nulls. The one null appended here,
            // together with the terminator the string is marshalled with, ends the list with two
            // nulls. A null sAllKey throws here.
            if (!sAllKey.EndsWith("\0"))
                sAllKey = sAllKey + "\0"; 
            // WritePrivateProfileSection replaces all existing keys of the section with these
            // entries.
            WritePrivateProfileSection(ref sSection, ref sAllKey, ref sIniFileName);
        }
        /// <summary>
        /// 设置Ini段的某个键的值
        /// </summary>
        /// <param name="sSection"></param>
        /// <param name="sKey"></param>
        /// <param name="sValue"></param>
        /// <param name="sIniFileName"></param>
        public static bool SetIniSectionKey(string sSection, string sKey, string sValue, string sIniFileName)
        {
            // The call creates the file, section or key when absent. A zero result, returned as
            // false, means the write failed, and SetLastError keeps the code for
            // Marshal.GetLastWin32Error.
            long rt = WritePrivateProfileString(ref sSection, ref sKey, ref sValue, ref sIniFileName);
            if (rt != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// VBByRefStr passes each string as a writable ANSI buffer and copies the result back,
        /// which is why the readers pass preallocated strings by ref.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "WritePrivateProfileSectionA", SetLastError = true)]
        static extern int WritePrivateProfileSection([MarshalAs(UnmanagedType.VBByRefStr)]ref string lpApplicationName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpAllKeyName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "WritePrivateProfileStringA", SetLastError = true)]
        static extern int WritePrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)]ref string lpApplicationName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpString, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetPrivateProfileSectionA", SetLastError = true)]
        static extern int GetPrivateProfileSection([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpAppName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpReturnedString, int nSize, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetPrivateProfileStringA", SetLastError = true)]
        static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)]ref string lpApplicationName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpDefault, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpReturnedString, int nSize, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpFileName);
    }
}
