/*
 * Chooses the help page resource path from the current thread's UI culture. Any culture not
 * matched below keeps the default help page set first.
 */
using System;

namespace PocketFtpServer.Resources
{
    public static class HelpResolver
    {
        public static string GetHelpForm()
        {
            string helpFile = "/Helps/HelpForm.xaml";
            // Lowercasing lets a name like "ru-RU" match the lowercase comparisons. Both Spanish
            // cultures share one page.
            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name.ToLower();
            if (culture == "ru-ru")
                helpFile = "/Helps/HelpForm.ru-ru.xaml";
            else if (culture == "zh-cn")
                helpFile = "/Helps/HelpForm.zh-cn.xaml";
            else if (culture == "pt-br")
                helpFile = "/Helps/HelpForm.pg-br.xaml";
            else if (culture == "es-mx")
                helpFile = "/Helps/HelpForm.es.xaml";
            else if (culture == "es-es")
                helpFile = "/Helps/HelpForm.es.xaml";
            else if (culture == "tr-tr")
                helpFile = "/Helps/HelpForm.tr.xaml";
            else if (culture == "it-it")
                helpFile = "/Helps/HelpForm.it.xaml";

            return helpFile;
        }
    }
}
