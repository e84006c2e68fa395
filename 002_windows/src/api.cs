/*
 * Reads and writes the HKEY_CLASSES_ROOT entry that maps the application/json content type to a
 * fixed CLSID. One method checks whether that mapping is already in place, and the other installs
 * it.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace windows
{
    public static class api
    {

        public static bool is设置json自己显示IEWeb()
        {
            try
            {
                string 子项 = "MIME\\Database\\Content Type\\application/json";
     
                RegistryKey reg = Registry.ClassesRoot.OpenSubKey(子项);
                // If the key is missing, OpenSubKey returns null and GetValue throws. A value that
                // is not a string makes the cast throw. The catch below turns either case into
                // false.
                string value = (string)reg.GetValue("CLSID");
                reg.Close();
                // The comparison is ordinal and case-sensitive, so the stored value must match
                // exactly, including braces and letter case.
                if ("{25336920-03F9-11cf-8FD0-00AA00686F13}".Equals(value))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                //这个异常的意思很简单，没有这个键。
            }

            return false;
        }
        public static void 设置json自己显示IEWeb()
        {
            string 子项 = @"MIME\Database\Content Type\application/json";

            // Writing to HKEY_CLASSES_ROOT may need administrator rights; a null key after the
            // create attempt ends here after the message.
            RegistryKey reg = Registry.ClassesRoot.OpenSubKey(子项, true);
            if(reg == null)
            {
                reg = Registry.ClassesRoot.CreateSubKey(子项);
                if (reg == null) { MessageBox.Show("OpenSubKeyCreateSubKey"); return; }
            }
            reg.SetValue("CLSID", "{25336920-03F9-11cf-8FD0-00AA00686F13}");
            reg.SetValue("Encoding", 524288);
            // Flush writes the values before the key is closed.
            reg.Flush();
            reg.Close();
        }

    }

}
