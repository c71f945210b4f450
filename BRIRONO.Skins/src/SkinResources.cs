/*
 * Serves skin images, icons, string properties and language packs from the assembly's resources,
 * using XML and text tables embedded there. Image and icon lookups go through a key table read
 * lazily from the SkinConfig_Red XML, which maps a skin key to the resource name that holds the
 * picture. Property lookups use a second lazily built table from the same XML. The two tables are
 * cached in fields after the first call. Language packs merge an optional file from a Language
 * folder under the current directory with an embedded resource, and the first value read for a key
 * wins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;

namespace BRIRONO.Skins
{
    public class SkinResources
    {
        #region Properties
        /// <summary>
        /// Maps skin image keys to resource names; stays null until the first image or icon lookup
        /// fills it.
        /// </summary>
        private Hashtable mImageTable;
        /// <summary>
        /// Maps property keys to their string values; stays null until the first property lookup
        /// fills it.
        /// </summary>
        private Hashtable mPropertyTable;
        #endregion

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SkinResources()
        {
            mImageTable = null;
            mPropertyTable = null;
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetImageKey(string key)
        {
            // The table is built once, always from the SkinConfig_Red resource, and later calls
            // reuse it without reloading.
            if (mImageTable == null)
            {
                LoadImageTable("SkinConfig_Red");
            }
            // Returns null for a key with no Image entry, which GetImage and GetIcon treat as a
            // miss.
            return (string)mImageTable[key];
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadImageTable(string name)
        {
            if (mImageTable == null)
            {
                mImageTable = new Hashtable();
            }

            XmlDocument doc = new XmlDocument();
            // A name with no string resource falls back to the embedded SkinConfig_Red XML.
            string sXmlFile = Resources.ResourceManager.GetString(name);
            if (sXmlFile == null)
            {
                sXmlFile = Resources.SkinConfig_Red;
            }
            // Any parse or attribute error ends the load silently; entries added before it stay,
            // and the table is already non-null, so it is not reloaded.
            try
            {
                doc.LoadXml(sXmlFile);
                XmlElement root = doc.DocumentElement;
                XmlNodeList imageNodeList = root.SelectNodes("/SkinConfig/ImageMapping/Image");
                foreach (XmlNode imageNode in imageNodeList)
                {
                    string key = imageNode.Attributes["Key"].Value;
                    string value = imageNode.Attributes["Value"].Value;
                    // When a key appears twice, the first entry is kept and later ones are
                    // ignored.
                    if (!mImageTable.ContainsKey(key))
                    {
                        mImageTable.Add(key, value);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetPropertyKey(string key)
        {
            // Built only on the first call; later calls just look up the cached table.
            if (mPropertyTable == null)
            {
                mPropertyTable = new Hashtable();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Resources.SkinConfig_Red);
                XmlElement root = doc.DocumentElement;
                XmlNodeList propertyNodeList = root.SelectNodes("/SkinConfig/PropertyMapping/Property");
                foreach (XmlNode propertyNode in propertyNodeList)
                {
                    string ikey = propertyNode.Attributes["Key"].Value;
                    string value = propertyNode.Attributes["Value"].Value;
                    // Add throws on a repeated Key, so each Property key in the XML must be unique
                    // for the table to build.
                    mPropertyTable.Add(ikey, value);
                }
            }
            return (string)mPropertyTable[key];
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Image GetImage(string key)
        {
            Image image = null;
            // When no resource manager exists, nothing is looked up and the miss message below is
            // shown.
            if (Resources.ResourceManager != null)
            {
                string imgKey = GetImageKey(key);
                if (!string.IsNullOrEmpty(imgKey))
                {
                    try
                    {
                        // A resource that is not an Image makes the cast throw; the exception is
                        // caught, so image stays null and the message below appears.
                        image = (System.Drawing.Image)Resources.ResourceManager.GetObject(imgKey);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            // A null result covers three cases: no mapping for the key, no resource of that name,
            // or a resource of another type.
            if (image == null)
            {
                string message = string.Format("Image key \"{0}\" has not referred image.", key);
                MessageBox.Show(message);
            }
            return image;
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public System.Drawing.Icon GetIcon(string key)
        {
            System.Drawing.Icon icon = null;
            if (Resources.ResourceManager != null)
            {
                string imgKey = GetImageKey(key);

                if (!string.IsNullOrEmpty(imgKey))
                {
                    try
                    {
                        // Accepts either an Icon resource or an Image resource; objects of any
                        // other type leave icon null.
                        object obj = Resources.ResourceManager.GetObject(imgKey);
                        if (obj != null)
                        {
                            if (obj is System.Drawing.Icon)
                            {
                                icon = obj as System.Drawing.Icon;
                            }
                            else
                            {
                                if (obj is System.Drawing.Image)
                                {
                                    icon = ImageToIcon(obj as System.Drawing.Image);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            if (icon == null)
            {
                string message = string.Format("Icon key \"{0}\" has not referred icon.", key);
                MessageBox.Show(message);
            }
            return icon;
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private System.Drawing.Icon ImageToIcon(Image img)
        {
            System.Drawing.Icon icon = null;
            try
            {
                using (MemoryStream mem = new MemoryStream())
                {
                    // Round-trips the image through PNG bytes into a new Bitmap so that GetHicon
                    // works on a plain bitmap, whatever the source image type.
                    img.Save(mem, ImageFormat.Png);
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(mem))
                    {
                        // The Icon wraps the handle from GetHicon; disposing the bitmap afterwards
                        // does not affect that handle.
                        icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                    }
                }
            }
            catch (Exception)
            {
            }
            // Returns null if saving or conversion throws.
            return icon;
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetProperty(string key)
        {
            string val = null;
            if (Resources.ResourceManager != null)
            {
                val = GetPropertyKey(key);
                // A missing key produces the message; a key whose value is empty does not.
                if (val == null)
                {
                    string message = string.Format("Property key \"{0}\" is null.", key);
                    MessageBox.Show(message);
                }
                // Callers get an empty string rather than null whenever the resource manager
                // exists; null comes back only when it does not.
                if (string.IsNullOrEmpty(val))
                {
                    val = string.Empty;
                }
            }
            return val;
        }

        #region Language Pack

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Dictionary<string, string> LoadLanguagePack(string lang)
        {
            // For lang "en", reads Language\en.lang first, then the resource "lang_en"; since
            // existing keys are never overwritten, file entries take precedence over embedded
            // ones.
            Dictionary<string, string> MyLang = new Dictionary<string, string>();
            LoadLanguageFormFile(lang + ".lang", MyLang);
            LoadLanguage("lang_" + lang, MyLang);

            return MyLang;

        }

        /// <summary>
        /// 从语言包中读取某语言项
        /// </summary>
        /// <param name="lang"></param>
        /// <param name="myLang"></param>
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadLanguage(string lang, Dictionary<string, string> myLang)
        {
            try
            {
                string lineText = null;
                int indexOfEqual;
                string key = "";

                // An unknown resource name falls back to the embedded zh_CN text.
                string sMyLang = Resources.ResourceManager.GetString(lang);
                if (sMyLang == null)
                {
                    sMyLang = Resources.lang_zh_CN;
                }
                StringReader sr = new StringReader(sMyLang);
                using (sr)
                {
                    do
                    {
                        lineText = sr.ReadLine();
                        if (lineText != null)
                        {
                            // Tabs are removed everywhere in the line, and the two-character
                            // sequences \r\n in the text become a real line break.
                            lineText = lineText.Trim().Replace("\t", "").Replace("\\r\\n", "\r\n");
                            // Blank lines and lines beginning with ';', an apostrophe or '/' are
                            // treated as comments.
                            if ((lineText.Length <= 0) || (lineText[0] == ';') || (lineText[0] == '\'') || (lineText[0] == '/')) continue;

                            indexOfEqual = lineText.IndexOf("=");
                            // Requiring the index to be above zero skips lines that start with '='
                            // and lines with no '=' at all.
                            if (indexOfEqual > 0)
                            {
                                // Splits at the first '=', so the value may itself contain '='.
                                // Example: "Title = A=B" gives key "title" and value "A=B"; keys
                                // are lower-cased, so lookups must use lower case.
                                key = lineText.Substring(0, indexOfEqual).ToLower().Trim();
                                lineText = lineText.Substring(indexOfEqual + 1).Trim();
                                if (!myLang.ContainsKey(key))
                                {
                                    myLang.Add(key, lineText);
                                }
                            }
                        }
                    } while (lineText != null);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 从文件中读取语言包
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="myLang"></param>
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadLanguageFormFile(string fileName, Dictionary<string, string> myLang)
        {
            // The path depends on the process's current directory, not on the location of the
            // executable.
            string currentPath = Directory.GetCurrentDirectory();
            string fullFilePath = Path.Combine(currentPath, "Language\\" + fileName);
            try
            {
                string lineText = null;
                int indexOfEqual;
                string key = "";

                string sMyLang = "";

                if (File.Exists(fullFilePath))
                {
                    using (TextReader reader = File.OpenText(fullFilePath))
                    {
                        try
                        {
                            sMyLang = reader.ReadToEnd();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                // A missing, unreadable or empty file falls back to the embedded zh_CN text, so
                // zh_CN entries are loaded here and then win over the same keys from the lang
                // resource.
                if (string.IsNullOrEmpty(sMyLang))
                {
                    sMyLang = Resources.lang_zh_CN;

                }
                StringReader sr = new StringReader(sMyLang);
                using (sr)
                {
                    do
                    {
                        lineText = sr.ReadLine();
                        if (lineText != null)
                        {
                            lineText = lineText.Trim().Replace("\t", "").Replace("\\r\\n", "\r\n");
                            // Same comment and blank-line rules as LoadLanguage, so both sources
                            // share one format.
                            if ((lineText.Length <= 0) || (lineText[0] == ';') || (lineText[0] == '\'') || (lineText[0] == '/')) continue;

                            indexOfEqual = lineText.IndexOf("=");
                            if (indexOfEqual > 0)
                            {
                                key = lineText.Substring(0, indexOfEqual).ToLower().Trim();
                                lineText = lineText.Substring(indexOfEqual + 1).Trim();
                                // Keys already present are not overwritten, so a duplicate key
                                // later in the file is ignored.
                                if (!myLang.ContainsKey(key))
                                {
                                    myLang.Add(key, lineText);
                                }
                            }
                        }
                    } while (lineText != null);
                }
            }
            catch (Exception) { }
        }
        #endregion
    }
}
