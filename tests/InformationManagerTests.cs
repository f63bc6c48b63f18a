/*
 * Tests InformationManager end to end against a scratch registry and a local folder that stands in
 * for the server. The constructor runs before every test and resets the state: it empties the
 * library's private static caches by reflection and deletes the per-user cached update list. It
 * also recreates the server folder, wipes the vendor keys under HKLM and HKCU, and points the app
 * key's InformationURI and NewsURI at the folder's file URI. Install, Item, Group and Serve then
 * build installed-product keys and the XML lists. Each test creates its InformationManager only
 * after this setup, because the constructor already downloads.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The tests share the process's registry, AppData and static caches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InformationManager.Tests
{
    /// <summary>
    /// Each test writes HKLM as an installer would and the server's files into a folder that the
    /// app key's URIs name, then calls a new InformationManager as the notifier application does.
    /// </summary>
    public class InformationManagerTests
    {
        /// <summary>
        /// Per-machine URIs go under HKLM at this path, and SetUserValue writes per-user dates and
        /// options to the same path under HKCU.
        /// </summary>
        const string AppKey = @"SOFTWARE\DalleTia_Corp\LVNotificationChecker";
        /// <summary>
        /// The library reads and writes this per-user key, and setup deletes it so that every test
        /// starts without it.
        /// </summary>
        const string NotificationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings\DalleTia.NotificationAPP";
        const string UpdateList = "LVINFORMATION.xml";
        const string NewsList = "lvNewsInforMation.xml";

        /// <summary>
        /// Packs the date as year*10000+month*100+day, so Today + 1 and Today - 1 still sort after
        /// and before it even when they are not real calendar days.
        /// </summary>
        static readonly int Today = DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day;

        readonly string m_ServerPath;
        /// <summary>
        /// The file URI of m_ServerPath, ending in a slash so that the library can append list and
        /// page names to it.
        /// </summary>
        readonly string m_ServerUri;

        public InformationManagerTests()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // Both variables come from the run settings, and without them the tests would touch
            // the real registry and profile.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null || home == null)
            {
                throw new InvalidOperationException("Run the tests through tests.runsettings, which points the registry and HOME at a temporary folder.");
            }

            // A new process starts with empty caches, and a new user with no cached update list.
            foreach (string name in new[] { "m_StrLimitedNews", "m_StrDictionaryUpdateUri", "m_StrTranslatorUpdateUri" })
            {
                // GetField returns null for a name that does not exist, and SetValue would then
                // throw, so every test would fail in setup.
                typeof(InformationManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            }

            // Without this cached list, the first getUpdateData of a test has to download the
            // list.
            File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DalleTia_Corp\InformationManager\_data.dat");
            m_ServerPath = Path.Combine(home, "server");
            if (Directory.Exists(m_ServerPath))
            {
                // Deleting recursively keeps install files, lists and pages from an earlier test
                // out of this one.
                Directory.Delete(m_ServerPath, true);
            }
            // CreateDirectory also creates m_ServerPath itself, and the limited news pages are
            // read from this subfolder.
            Directory.CreateDirectory(Path.Combine(m_ServerPath, "lvLimitedNews"));
            // AbsoluteUri of a folder has no trailing slash, so one is added before file names are
            // joined to it.
            m_ServerUri = new Uri(m_ServerPath).AbsoluteUri + "/";

            // Passing false as the second argument means an absent key raises no exception.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DalleTia_Corp", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\DalleTia_Corp", false);
            Registry.CurrentUser.DeleteSubKeyTree(NotificationKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AppKey))
            {
                key.SetValue("InformationURI", m_ServerUri);
                key.SetValue("NewsURI", m_ServerUri);
            }
        }

        /// <summary>Writes a product's install key and an install file; a null number is left out.</summary>
        string Install(string id, int? update, string productName = null, int? dicId = null)
        {
            // Items whose InstallPath file is missing are left out of the list, so a real file is
            // written. The path is returned so that a test can delete the file.
            string path = Path.Combine(m_ServerPath, id + ".exe");
            File.WriteAllText(path, "");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalleTia_Corp\" + id))
            {
                key.SetValue("InstallPath", path);
                // Leaving UpdateNo out tests the defaults: 1 for an ordinary product and 2000 for
                // a legal one.
                if (update != null) { key.SetValue("UpdateNo", update.Value); }
                if (dicId != null) { key.SetValue("DicID", dicId.Value); }
                if (productName != null)
                {
                    // The translation filter compares item names with this ProductName.
                    using (RegistryKey info = key.CreateSubKey("ProductInfo")) { info.SetValue("ProductName", productName); }
                }
            }
            return path;
        }

        static void SetUserValue(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppKey)) { key.SetValue(name, value); }
        }

        static string Item(string id, string name, int lastUpdate)
        {
            // CHILD names the subkey under the group's ROOT, and KEY and OLDUPDATE carry the value
            // names that Install writes. UPDATEURI ends in the id and the server number, so
            // Item("DicMedical", "Medical", 6) links to .../DicMedical/6.
            return string.Format(@"<ITEM ID=""{0}"" NAME=""{1}"" CHILD=""\{0}"" KEY=""InstallPath"" OLDUPDATE=""UpdateNo"" LASTUPDATE=""{2}"" UPDATEURI=""https://www.vendor.example/{0}/{2}""/>", id, name, lastUpdate);
        }

        static string Group(string type, params string[] items)
        {
            // ROOT is the HKLM path that Install writes under, and TYPE chooses how the group's
            // items are treated.
            return @"<GROUP TYPE=""" + type + @""" ROOT=""SOFTWARE\DalleTia_Corp"">" + string.Concat(items) + "</GROUP>";
        }

        void Serve(string name, params string[] elements)
        {
            File.WriteAllText(Path.Combine(m_ServerPath, name), "<DATA>" + string.Concat(elements) + "</DATA>");
        }

        static object[] Fields(object item)
        {
            // The order of the fields matches the expected arrays in the assertions.
            UpdateInfoItem info = (UpdateInfoItem)item;
            return new object[] { info.AppName, info.oldVersion, info.newVersion, info.comment, info.linkText, info.linkUrl };
        }

        [Fact]
        public void UpdateList_GivesInstalledProductsWithTheirNumbers()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            Install("DicMedical", null, dicId: 101);
            Serve(UpdateList,
                Group("TRANSLATION", Item("KoryaV25", "Korya V25 Standard", 3)),
                Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 1)));

            // A new user, with no check date and no folder of the cache path yet: under Mono the
            // cache file's folders start at the parent of AppData, which is XDG_CONFIG_HOME. The
            // server folder is cleared before each test, so the new user's folder is never there.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The finally block restores the variable, so the tests that follow keep the original
            // config folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_ServerPath, "NewUser", "config"));
            ArrayList list;
            try { list = new InformationManager().getUpdateData(); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }

            Assert.Equal(2, list.Count);
            // The translation product has installed number 2 and server number 3, so it gets the
            // update texts and its link. Items come out in group order.
            Assert.Equal(new object[] { "Korya V25 Standard", 2, 3, "新しいアップデートが見つかりました。", "サポートページからダウンロードする", "https://www.vendor.example/KoryaV25/3" }, Fields(list[0]));
            // A missing installed number reads as 1, so this one is up to date and has no link.
            Assert.Equal(new object[] { "Medical Dictionary", 1, 1, "最新バージョンを利用中です。", "", "" }, Fields(list[1]));
        }

        [Fact]
        public void UpdateList_LeavesOutMissingInstallsAndLaterItemsOfAnId()
        {
            Install("DicMedical", 5, dicId: 101);
            // The install key exists but its file is deleted, and the test expects this item to be
            // dropped.
            File.Delete(Install("DicRemoved", 5, dicId: 102));
            Serve(UpdateList, Group("DICTIONARY",
                Item("DicMedical", "Medical Dictionary", 6),
                Item("DicMedical", "Medical Dictionary Plus", 7),
                Item("DicRemoved", "Removed Dictionary", 6),
                Item("DicNeverInstalled", "Other Dictionary", 6)));

            ArrayList list = new InformationManager().getUpdateData();

            Assert.Equal(new[] { "Medical Dictionary" }, list.Cast<UpdateInfoItem>().Select(item => item.AppName));
            // Only the first item of an ID is used, so the newer Plus entry with 7 is ignored.
            // DicNeverInstalled has no key at all.
            Assert.Equal(6, ((UpdateInfoItem)list[0]).newVersion);
        }

        [Fact]
        public void UpdateList_KeepsTranslationItemsThatMatchTheProductName()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            // The second item of this ID has a NAME that occurs in this product name, and the
            // first does not.
            Install("KoryaV20P", 2, "一発翻訳！10カ国語ワールドパック Pro");
            Install("KoryaV28", 2, "Korya V28 Home");
            Serve(UpdateList, Group("TRANSLATION",
                Item("KoryaV25", "Korya V25 Professional", 3),
                Item("KoryaV25", "Korya V25 Standard", 3),
                Item("KoryaV20P", "英中翻訳", 3),
                Item("KoryaV20P", "10カ国語", 3),
                Item("KoryaV28", "Any Name", 3)));

            ArrayList list = new InformationManager().getUpdateData();

            // The pack keeps only items named in its title and shows the first word of its product
            // name; KoryaV28 items are never filtered.
            Assert.Equal(new[] { "Korya V25 Standard", "一発翻訳！10カ国語ワールドパック", "Any Name" }, list.Cast<UpdateInfoItem>().Select(item => item.AppName));
        }

        [Fact]
        public void UpdateList_IsFetchedOnceADayUnlessNoCacheExists()
        {
            Install("DicMedical", 5, dicId: 101);
            // This constructor runs before Serve, so its download finds no list file.
            InformationManager failed = new InformationManager();
            Serve(UpdateList, Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 6)));

            // The constructor's download failed and left no cache, so the list is fetched again.
            Assert.Equal(6, ((UpdateInfoItem)failed.getUpdateData()[0]).newVersion);

            Serve(UpdateList, Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 7)));
            // A cache dated today now exists, so the changed server list is not fetched and 6
            // remains.
            Assert.Equal(6, ((UpdateInfoItem)new InformationManager().getUpdateData()[0]).newVersion);

            // A check date of yesterday makes the cache stale, and the list is fetched again.
            SetUserValue("InformationLastDate", Today - 1);
            Assert.Equal(7, ((UpdateInfoItem)new InformationManager().getUpdateData()[0]).newVersion);
        }

        [Fact]
        public void ProductCheck_ReportsNewerProductsOnceADay()
        {
            Install("DicMedical", 5, dicId: 101);
            Serve(UpdateList, Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 5)));
            // The server number equals the installed 5, so no newer product is reported.
            Assert.False(new InformationManager().CheckInstalledVersionAgainstLatest());

            Serve(UpdateList, Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 6)));
            // Zero dates force both the list fetch and the product check on the next manager.
            SetUserValue("InformationLastDate", 0);
            SetUserValue("ProdLastDate", 0);
            InformationManager manager = new InformationManager();

            Assert.True(manager.CheckInstalledVersionAgainstLatest());
            // The first call records the check for today, so a second call on the same manager
            // reports false.
            Assert.False(manager.CheckInstalledVersionAgainstLatest());
        }

        [Fact]
        public void DictionaryUpdate_IsFoundByDictionaryId()
        {
            Install("DicMedical", 5, dicId: 101);
            Install("DicLegal", 3, dicId: 102);
            Serve(UpdateList, Group("DICTIONARY", Item("DicMedical", "Medical", 6), Item("DicLegal", "Legal", 3)));
            InformationManager manager = new InformationManager();

            // The installed number 3 equals the server number 3, so there is no update.
            Assert.False(manager.hasDictionaryUpdate(102));
            Assert.True(manager.hasDictionaryUpdate(101));
            Assert.Equal("https://www.vendor.example/DicMedical/6", manager.getDictionaryUpdateUri(101));
            // The address belongs to the dictionary asked for, not to the one found before.
            Assert.Equal("", manager.getDictionaryUpdateUri(102));
        }

        [Fact]
        public void TranslatorUpdate_IsFoundForTranslationAndLegalProducts()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            Install("LawOld", null);
            Install("LawNew", null);
            Serve(UpdateList,
                Group("TRANSLATION", Item("KoryaV25", "Korya V25 Standard", 3)),
                Group("LAW", Item("LawOld", "Law", 2000), Item("LawNew", "Law", 2001)));
            InformationManager manager = new InformationManager();

            Assert.True(manager.hasTranslatorUpdate("KoryaV25"));
            Assert.Equal("https://www.vendor.example/KoryaV25/3", manager.getTranslatorUpdateUri("KoryaV25"));
            // A legal product without an installed number counts as number 2000.
            Assert.False(manager.hasTranslatorUpdate("LawOld"));
            Assert.True(manager.hasTranslatorUpdate("LawNew"));
            Assert.Equal("", manager.getTranslatorUpdateUri("LawOld"));
        }

        [Fact]
        public void NewsCheck_CountsNewsAndLimitedNewsUpToToday()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            Serve(UpdateList, Group("TRANSLATION", Item("KoryaV25", "Korya V25 Standard", 2)));
            // Only dates up to Today count, so the Today + 1 item is left out. The first limited
            // news names a product that has no install, and the second matches through one id in
            // its comma-separated list.
            Serve(NewsList,
                "<NEWS DATE=\"20000101\"/>",
                "<NEWS DATE=\"" + Today + "\"/>",
                "<NEWS DATE=\"" + (Today + 1) + "\"/>",
                "<LIMITEDNEWS DATE=\"" + Today + "\" ID=\"DicMedical\" NAME=\"a.html\"/>",
                "<LIMITEDNEWS DATE=\"" + Today + "\" ID=\"KoryaV28,KoryaV25\" NAME=\"b.html\"/>",
                "<NEWS DATE=\"20000102\"/>");

            // Two news items and the first limited news for an installed product; scanning stops there.
            Assert.Equal(4, new InformationManager().hasNewsUpdate());
        }

        [Fact]
        public void NewsPages_GiveTheAddressesAndMarkNewsSeen()
        {
            Serve(NewsList, "<NEWS DATE=\"" + Today + "\"/>");
            InformationManager manager = new InformationManager();

            Assert.Equal(new Uri(m_ServerUri + "lvLimitedNews/lvLimitedNews_Windows.html"), manager.getLimitedNewsUri());
            Assert.Equal(new Uri(m_ServerUri + "lvNews.html"), manager.getNewsUri());
            // Asking for the news page marks the item dated today as seen.
            Assert.Equal(0, manager.hasNewsUpdate());
        }

        [Fact]
        public void LimitedNewsText_JoinsPagesOfInstalledProductsUpToToday()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            Serve(UpdateList, Group("TRANSLATION", Item("KoryaV25", "Korya V25 Standard", 2)));
            Serve(NewsList,
                "<LIMITEDNEWS DATE=\"" + Today + "\" ID=\"KoryaV25\" NAME=\"today.html\"/>",
                "<LIMITEDNEWS DATE=\"" + (Today + 1) + "\" ID=\"KoryaV25\" NAME=\"tomorrow.html\"/>",
                "<LIMITEDNEWS DATE=\"20000101\" ID=\"DicMedical\" NAME=\"other.html\"/>",
                "<LIMITEDNEWS DATE=\"20000101\" ID=\"KoryaV28,KoryaV25\" NAME=\"old.html\"/>");
            foreach (string page in new[] { "today", "tomorrow", "other", "old" })
            {
                // Each page holds its name followed by ";", so the joined text shows which pages
                // were read and in what order.
                File.WriteAllText(Path.Combine(m_ServerPath, "lvLimitedNews", page + ".html"), page + ";");
            }

            // The page for tomorrow is in the future and the other page's product is not
            // installed. The old page matches through the comma list, and order follows the list.
            Assert.Equal("today;old;", new InformationManager().getLimitedNewsData());
        }

        [Fact]
        public void CheckerOptions_AreSavedAndLoaded()
        {
            InformationManager manager = new InformationManager();
            // With no stored value, the loaded options default to three ones.
            Assert.Equal(new byte[] { 1, 1, 1 }, manager.loadCheckerOptionState());

            manager.saveCheckerOptionState(new byte[] { 0, 1, 2 });
            // The one-byte array does not replace the stored three bytes, and the later load still
            // expects {0, 1, 2}.
            manager.saveCheckerOptionState(new byte[] { 1 });

            Assert.Equal(new byte[] { 0, 1, 2 }, new InformationManager().loadCheckerOptionState());
        }

        [Fact]
        public void CheckerOptions_SwitchChecksOff()
        {
            Install("KoryaV25", 2, "Korya V25 Standard");
            Install("DicMedical", 5, dicId: 101);
            Serve(UpdateList,
                Group("TRANSLATION", Item("KoryaV25", "Korya V25 Standard", 3)),
                Group("DICTIONARY", Item("DicMedical", "Medical Dictionary", 6)));
            Serve(NewsList, "<NEWS DATE=\"" + Today + "\"/>", "<LIMITEDNEWS DATE=\"" + Today + "\" ID=\"KoryaV25\" NAME=\"a.html\"/>");

            // Byte [2] must be exactly 1 for the daily product check; byte [0] gates limited news.
            SetUserValue("CheckerOptionState", new byte[] { 0, 1, 2 });
            InformationManager manager = new InformationManager();
            Assert.False(manager.CheckInstalledVersionAgainstLatest());
            Assert.True(manager.hasDictionaryUpdate(101));
            Assert.Equal(1, manager.hasNewsUpdate());

            // Byte [2] at zero stops the dictionary and translator checks; byte [1] gates news.
            SetUserValue("CheckerOptionState", new byte[] { 1, 0, 0 });
            // Resetting the news date lets the new manager count the news again.
            SetUserValue("NewsLastDate", 0);
            manager = new InformationManager();
            Assert.False(manager.hasDictionaryUpdate(101));
            Assert.False(manager.hasTranslatorUpdate("KoryaV25"));
            Assert.Equal(2, manager.hasNewsUpdate());
        }

        [Fact]
        public void NotificationSetting_IsReadAndSetOnlyWhenTheKeyExists()
        {
            InformationManager manager = new InformationManager();
            bool enabled = false;
            manager.SetNotifyLVNotificationAPP(true);
            // Without the key, the setter changes nothing and the key reports as not visible.
            Assert.False(manager.VisibleLVNotificationAPPKey(ref enabled));

            // The key is created empty with no Enabled value, and the handle is closed straight
            // away.
            Registry.CurrentUser.CreateSubKey(NotificationKey).Close();
            // A missing Enabled value counts as enabled.
            Assert.True(manager.VisibleLVNotificationAPPKey(ref enabled));
            Assert.True(enabled);

            manager.SetNotifyLVNotificationAPP(false);
            Assert.True(manager.VisibleLVNotificationAPPKey(ref enabled));
            // The key stays visible, and after the setter is called with false it now reads as
            // disabled.
            Assert.False(enabled);
        }
    }
}
