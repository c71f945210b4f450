/*
 * Holds two helpers. RunCmd runs a console program hidden and collects its output. Decrypt turns a
 * Base64 DES ciphertext into text, which GetDomains uses to read the server address from the
 * settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BRIRONO.Launcher
{
    class Utils
    {
        /// <summary>
        /// 运行CMD命令
        /// </summary>
        /// <param name="path">运行程序名，如ghbin.exe，并返回结果</param>
        /// <param name="args">运行参数</param>
        /// <returns></returns>
        public static string RunCmd(string path, string args)
        {
            try
            {
                StringBuilder result = new StringBuilder();
                var p = new Process();
                //设置要启动的应用程序
                StringBuilder sArguments = new StringBuilder();
                if (!string.IsNullOrEmpty(args))
                {
                    sArguments.AppendFormat(" {0}", args);
                }
                ProcessStartInfo info = new ProcessStartInfo(path, sArguments.ToString());
                info.CreateNoWindow = true;
                info.ErrorDialog = false;
                // Output redirection requires UseShellExecute to be false. Standard output and
                // error go into one builder, each line trimmed, under a lock because the two
                // events can fire on different threads.
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo = info;
                p.OutputDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        lock (result)
                        {
                            result.AppendLine(e.Data.Trim());
                        }
                    }
                };
                p.ErrorDataReceived += (sender, e) =>
                 {
                     if (!String.IsNullOrEmpty(e.Data))
                     {
                         lock (result)
                         {
                             result.AppendLine(e.Data.Trim());
                         }
                     }
                 };
                p.Exited += (sender, e) =>
                 {
                 };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits at most 20 seconds. On timeout the process is left running and the output
                // received so far is returned. Any exception, such as a program that cannot be
                // started, gives an empty string.
                if (p.WaitForExit(20000))
                {
                    // The exit can come before the last output lines; this waits for the readers.
                    p.WaitForExit();
                }
                p.Close();
                return result.ToString();
            }
            catch (Exception)
            {

            }
            return string.Empty;
        }
        /// <summary>
        /// 解密字符串 DES
        /// </summary>
        /// <param name="cryptograph">密文</param>
        /// <returns></returns>
        public static string Decrypt(string cryptograph)
        {
            string tripleDesKey = "KEY_HERE";
            string tripleDesIV = "IV__HERE";

            // Key and IV are the UTF-8 bytes of the two fixed strings, and DES needs each to be
            // exactly 8 bytes. Invalid Base64 or bad padding is not caught here and reaches the
            // caller.
            byte[] key = Encoding.UTF8.GetBytes(tripleDesKey);
            byte[] iv = Encoding.UTF8.GetBytes(tripleDesIV);

            DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();

            MemoryStream _Memory_Stream = new MemoryStream(Convert.FromBase64String(cryptograph));
            CryptoStream _Crypto_Stream = new CryptoStream(_Memory_Stream,
                                    descsp.CreateDecryptor(key, iv), CryptoStreamMode.Read);

            // StreamReader decodes the plaintext as UTF-8 unless a byte-order mark indicates
            // another encoding.
            StreamReader _Stream_Reader = new StreamReader(_Crypto_Stream);

            return _Stream_Reader.ReadToEnd();
        }
    }
}
