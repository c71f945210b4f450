/*
 * Appends operation records to 3GStation_Operate.log beside the executable through one lazily
 * created instance. GetOperateParams builds a string of named fields, and WriteLog writes it after
 * the operation name as one line. Write failures are passed to ELog. Unlike the other logs, these
 * lines get no timestamp prefix.
 */
using System;
using System.IO;
using System.Text;
using System.Resources;
using System.Windows.Forms;

namespace BRIRONO.Launcher
{
    internal class OperateLog
    {
        #region パブリック

        //シングルトンで動くように変更
        public static OperateLog Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (singletonObj)
                        if (_instance == null)
                            _instance = new OperateLog();
                }

                return _instance;
            }
        }

        public void WriteLog(string operate, params string[] param)
        {
            string debugInfo = null;
            // With no params, or an empty array, the line is the operation name alone.
            if (param == null || param.Length <= 0)
            {
                debugInfo = operate;
            }
            else
            {
                // The line takes the form opstatus=operate, then <|>, then the params joined by
                // <|>. For example, operate x with params a and b gives opstatus=x<|>a<|>b.
                debugInfo = string.Format("opstatus={1}<|>{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), operate, string.Join("<|>", param));
            }
            try
            {
                // OpenOrCreate plus the seek to the end appends, in the system ANSI code page.
                using (FileStream file = new FileStream(DEBUGLOG, FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(file, System.Text.Encoding.Default))
                {
                    writer.BaseStream.Seek(0, SeekOrigin.End);
                    writer.WriteLine(debugInfo);
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                ELog.Write(ex.Message);
            }
        }

        public string GetOperateParams(string appid, string appversionid)
        {
            string param = @"asid={0}<|>assid={1}<|>ab={2}<|>utag={3}<|>aunm={4}<|>localtime={5}<|>stime={6}<|>imac={7}<|>appid={8}<|>appversionid={9}<|>asm={10}<|>asv={11}<|>memorysize={12}<|>cpu={13}<|>product={14}";
            // Null arguments format as empty text, so only ab and localtime carry values. ab comes
            // from LauncherConfig.AB, and localtime uses yyyy-MM-dd HH:mm:ss form; every other
            // field ends at its equals sign.
            return string.Format(param, null, null, LauncherConfig.AB, null, null, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), null, null, null, null, null, null, null, null, null);
        }

        #endregion

        #region プライベート

        private OperateLog()
        {
            
        }

        private static OperateLog _instance;

        private static object singletonObj = new object();

        private static string DEBUGLOG = Path.Combine(Application.StartupPath, "3GStation_Operate.log");
        private static string STARTINFO = @"-------------------START-------------------";

        #endregion
    }
}
