/*
 * Runs each public check of InformationManager once and prints every result to the console. A
 * single manager is built first and reused, so each call sees the state that its constructor and
 * the earlier calls left. The first argument must parse as an integer dictionary id, and the
 * second is passed unchanged as a product id string. With fewer than two arguments the indexing
 * throws.
 */
using System;

namespace InformationManager.Example
{
    /// <summary>
    /// Calls the library as the notifier application does and prints each answer on a line.
    /// Arguments: a dictionary id and a translator or legal product id.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            InformationManager manager = new InformationManager();

            // The typed foreach casts each element of the returned ArrayList to UpdateInfoItem, so
            // an element of any other type would throw here.
            foreach (UpdateInfoItem item in manager.getUpdateData())
            {
                Console.WriteLine("update: {0} {1} -> {2} {3} {4} {5}", item.AppName, item.oldVersion, item.newVersion, item.comment, item.linkText, item.linkUrl);
            }
            Console.WriteLine("product update: " + manager.CheckInstalledVersionAgainstLatest());

            int dictId = int.Parse(args[0]);
            Console.WriteLine("dictionary update: " + manager.hasDictionaryUpdate(dictId) + " " + manager.getDictionaryUpdateUri(dictId));
            Console.WriteLine("translator update: " + manager.hasTranslatorUpdate(args[1]) + " " + manager.getTranslatorUpdateUri(args[1]));

            Console.WriteLine("news: " + manager.hasNewsUpdate());
            Console.WriteLine("limited news: " + manager.getLimitedNewsData());
            Console.WriteLine("news page: " + manager.getNewsUri());
            Console.WriteLine("limited news page: " + manager.getLimitedNewsUri());

            Console.WriteLine("checker options: " + string.Join(",", manager.loadCheckerOptionState()));
            bool enabled = false;
            // The method returns one flag and may write a second through the ref parameter, so the
            // false here is only a starting value.
            bool visible = manager.VisibleLVNotificationAPPKey(ref enabled);
            Console.WriteLine("notification key: " + visible + " enabled: " + enabled);
        }
    }
}
