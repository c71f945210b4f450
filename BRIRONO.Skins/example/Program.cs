using System;
using BRIRONO.Skins;

namespace BRIRONO.Skins.Example
{
    /// <summary>
    /// Prints what the skin library returns for an image, two icons, a property and the zh_CN
    /// language pack (a Language/zh_CN.lang file in the working folder overrides its entries).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            SkinResources skin = new SkinResources();
            Console.WriteLine("GetImage(\"bg_tool_default\"): {0}", skin.GetImage("bg_tool_default").Size);
            Console.WriteLine("GetIcon(\"bg_tool_default\"): {0}", skin.GetIcon("bg_tool_default").Size);
            Console.WriteLine("GetIcon(\"icon_app\"): {0}", skin.GetIcon("icon_app").Size);
            Console.WriteLine("GetProperty(\"SkinName\"): {0}", skin.GetProperty("SkinName"));
            Console.WriteLine("LoadLanguagePack(\"zh_CN\"):");
            foreach (var entry in skin.LoadLanguagePack("zh_CN"))
            {
                Console.WriteLine("  {0} = {1}", entry.Key, entry.Value.Replace("\r\n", "\\r\\n"));
            }
        }
    }
}
