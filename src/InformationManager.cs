/*
 * Checks a remote server for product updates and news, using installed-product data kept in the
 * registry. InformationManager downloads an XML product list into a file under the user's roaming
 * application-data folder when no local copy exists or the last download day is before today. It
 * walks that list's GROUP and ITEM elements and looks up each item's install path and installed
 * update number in the 32-bit HKEY_LOCAL_MACHINE view through RegistryHelper. The constructor
 * loads three option bytes and builds the UpdateInfoItem list together with a set of installed
 * product IDs, and the news checks later use that ID set to pick limited news meant for installed
 * products. Per-user last-check dates and options live under HKEY_CURRENT_USER, with dates stored
 * as yyyymmdd integers that decide whether a check runs or an entry counts as new.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using InformationManager.Properties;

namespace InformationManager
{
    /// <summary>
    /// hasDictionaryUpdate and hasTranslatorUpdate re-read the product list on each call.
    /// CheckInstalledVersionAgainstLatest and getUpdateData use the list that the constructor
    /// built.
    /// </summary>
    public class InformationManager : InformationManagerInterface
    {
        const string m_LvFolderPath = @"\DalleTia_Corp";
        const string m_InfoFolderPath = @"\InformationManager";
        /// <summary>
        /// Appended to the roaming application-data folder after the two folder names to give
        /// m_InfoDataFullPath, where the downloaded product list is cached. isLocalDataExists
        /// checks the same three parts in the same order.
        /// </summary>
        const string m_DataFilePath = @"\_data.dat";

        /// <summary>
        /// The product list is resolved against the information URI from the registry; the news
        /// list and news pages are resolved against the news URI.
        /// </summary>
        const string m_InfoXmlName = "LVINFORMATION.xml";
        const string m_NewsName = "lvNews.html";
        const string m_LimitedNewsName = "lvLimitedNews/lvLimitedNews_Windows.html";
        const string m_NewsInfoXmlName = "lvNewsInforMation.xml";

        /// <summary>
        /// Static, so every instance shares the text of the limited news pages. loadLimitedNewsData
        /// fills it only while it is empty, which makes it a per-process cache.
        /// </summary>
        static string m_StrLimitedNews = "";
        /// <summary>
        /// Result slots written by the hasDictionaryUpdate and hasTranslatorUpdate scans and read
        /// back by the matching get...UpdateUri methods. Being static, all instances share them.
        /// </summary>
        static string m_StrDictionaryUpdateUri = "";
        static string m_StrTranslatorUpdateUri = "";

        string m_UserFolderPath = "";
        string m_InfoDataFullPath = "";

        /// <summary>
        /// UpdateInfoItem entries built by loadInformationData, one for each installed product that
        /// passes its filters.
        /// </summary>
        ArrayList m_ArrayList =  new ArrayList();
        /// <summary>
        /// Option bytes: index 0 gates limited news, 1 gates ordinary news and 2 gates the product
        /// and dictionary update checks.
        /// </summary>
        Byte[] m_CheckerOption = new Byte[3];

        RegistryHelper m_RegHelper = new RegistryHelper();

        /// <summary>
        /// Used as a set of product IDs whose values are null, filled together with m_ArrayList. It
        /// keeps an ID from being listed twice and tells the news code which products are
        /// installed.
        /// </summary>
        Hashtable m_IdHash = new Hashtable();

        public InformationManager()
        {
            m_UserFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            m_InfoDataFullPath = m_UserFolderPath + m_LvFolderPath + m_InfoFolderPath + m_DataFilePath;

            // Read only here, so a later saveCheckerOptionState does not change this instance's
            // copy.
            m_CheckerOption = loadCheckerOptionState();

            // Must follow the path assignment, because getInformationXmlReader writes and reads
            // the cached product list at m_InfoDataFullPath. Construction therefore touches the
            // registry, the disk and possibly the network.
            loadInformationData();
        }

        ~InformationManager()
        {
        }

        //---------------------------------------------------
        public Uri getNewsUri()
        {
            // Opening the news page counts as reading it. The stored news date becomes today, so
            // hasNewsUpdate counts nothing more until entries dated on a later day appear.
            m_RegHelper.refreshNewsCheckDate();

            // getNewsUri returns an empty string when the application key is absent. The address
            // is then only the page name, and the Uri constructor throws UriFormatException for
            // it.
            string uri = m_RegHelper.getNewsUri() + m_NewsName;

            return new Uri(uri);
        }

        public Uri getLimitedNewsUri()
        {
            // Same date side effect as getNewsUri. This is one fixed page in the limited news
            // folder, unlike the per-entry pages that loadLimitedNewsData downloads.
            m_RegHelper.refreshNewsCheckDate();

            string uri = m_RegHelper.getNewsUri() + m_LimitedNewsName;

            return new Uri(uri);

        }

        public string getLimitedNewsData()
        {
            // The first call that finds matching entries downloads them, and later calls return
            // the cached static text. If nothing matched, the string stays empty and the next call
            // downloads the news list again.
            loadLimitedNewsData();
            return m_StrLimitedNews;

        }
        //---------------------------------------------------

        private void loadLimitedNewsData()
        {
            if (m_StrLimitedNews == "")
            {
                // Pages named by the NAME attribute of LIMITEDNEWS entries are fetched relative to
                // this folder.
                String LimitedNewsPath = m_RegHelper.getNewsUri() + @"lvLimitedNews/";
                WebClient wc = new WebClient();
                StreamReader reader = null;

                // Null means the news list could not be opened; nothing is loaded and the cache
                // stays empty.
                XmlTextReader xmlReader = getNewsXmlReader();
                if (xmlReader != null)
                {

                    try
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                switch (xmlReader.LocalName)
                                {
                                    default:
                                        break;

                                    case "DATA":
                                    case "NEWS":
                                        break;

                                    case "LIMITEDNEWS":
                                        {
                                            // int.Parse throws on a missing or non-numeric DATE.
                                            // The exception leaves the method, and any text
                                            // already appended stays in the cache.
                                            int date = int.Parse(xmlReader.GetAttribute("DATE"));
                                            string name = xmlReader.GetAttribute("NAME");
                                            // ID holds a comma-separated list such as "A,B". The
                                            // entry applies when any listed ID is in m_IdHash,
                                            // which loadInformationData filled during
                                            // construction.
                                            string[] ids = xmlReader.GetAttribute("ID").Split(',');
                                            if (ids != null)
                                            {
                                                foreach (string id in ids)
                                                {
                                                    // Entries dated after today are not shown yet. The
                                                    // dates are yyyymmdd integers, so numeric order is
                                                    // date order.
                                                    if (m_IdHash.ContainsKey(id) && date <= RegistryHelper.m_DateTimeNow)
                                                    {
                                                        reader = new StreamReader(wc.OpenRead(LimitedNewsPath + name), System.Text.Encoding.Default);

                                                        // Pages are decoded with Encoding.Default and joined
                                                        // in list order with no separator.
                                                        m_StrLimitedNews += reader.ReadToEnd();

                                                        reader.Close();

                                                        // Stops at the first matching ID, so an entry that
                                                        // lists two installed products is appended only
                                                        // once.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The news list's and the page's streams are closed even when a page
                        // download throws.
                        if (reader != null) { reader.Close(); }
                        xmlReader.Close();
                        wc.Dispose();
                    }
                }
            }
        }
        //---------------------------------------------------
        public ArrayList getUpdateData()
        {
            // An empty list means the constructor found nothing or could not read the product
            // list, so another load is tried. The list and m_IdHash are filled together, so the
            // reload cannot add duplicates.
            if (m_ArrayList.Count <= 0)
            {
                loadInformationData();
            }

            return m_ArrayList;
        }
        //---------------------------------------------------
        public string getDictionaryUpdateUri(int dictId)
        {
            // Every call rescans for dictId, so a URI found for another dictionary is not returned.
            m_StrDictionaryUpdateUri = "";
            hasDictionaryUpdate(dictId);
            return m_StrDictionaryUpdateUri;
        }

        public bool hasDictionaryUpdate(int dictId)
        {
            bool result = false;

            // A zero in byte 2 disables the check and any other value lets it run.
            // CheckInstalledVersionAgainstLatest, by contrast, runs only when this byte is exactly
            // 1.
            if (m_CheckerOption[2] == 0)
            {
                return result;
            }

            // May download the product list first. Null means neither a download nor a cached copy
            // could be opened, and the result is false.
            XmlTextReader xmlReader = getInformationXmlReader();
            if (xmlReader != null)
            {

                string type = "";
                string root = "";

                while (xmlReader.Read())
                {

                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.LocalName)
                        {
                            case "DATA":
                                break;

                            case "GROUP":
                                // A GROUP's TYPE and ROOT apply to every ITEM that follows, until
                                // the next GROUP.
                                type = xmlReader.GetAttribute("TYPE");
                                root = xmlReader.GetAttribute("ROOT");
                                break;

                            case "ITEM":
                                if (type == "DICTIONARY")
                                {
                                    // The item's registry key is ROOT followed by CHILD. If that
                                    // key is missing, every lookup returns 0 or an empty string.
                                    string key = root + xmlReader.GetAttribute("CHILD");

                                    // Dictionaries are matched by the DicID value stored in the
                                    // registry, not by an attribute of the item.
                                    if (m_RegHelper.getIntValue(key, "DicID") == dictId)
                                    {
                                        // KEY names the registry value that holds an installed
                                        // file path. The item is skipped when that file is not on
                                        // disk.
                                        string value = m_RegHelper.getStringValue(key, xmlReader.GetAttribute("KEY"));
                                        if (File.Exists(value))
                                        {
                                            int oldUpdate = m_RegHelper.getIntValue(key, xmlReader.GetAttribute("OLDUPDATE"));
                                            // A missing OLDUPDATE value reads as 0 and is treated
                                            // as update 1. With LASTUPDATE 3 the check reports an
                                            // update and takes UPDATEURI; with LASTUPDATE 1 it
                                            // does not.
                                            if (oldUpdate == 0) { oldUpdate = 1; }

                                            // int.Parse throws out of the method on a missing or
                                            // non-numeric LASTUPDATE.
                                            int lastUpdate = int.Parse(xmlReader.GetAttribute("LASTUPDATE"));

                                            if (oldUpdate < lastUpdate)
                                            {
                                                result = true;
                                                // The scan keeps going, so when several items match,
                                                // the URI of the last one with an update is kept.
                                                m_StrDictionaryUpdateUri = xmlReader.GetAttribute("UPDATEURI");
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }

                xmlReader.Close();
            }

            return result;
        }
        //---------------------------------------------------
        public bool CheckInstalledVersionAgainstLatest()
        {
            bool result = false;

            // Runs at most once per day. The stored product check date must be before today, and
            // it is set to today after the scan, so a second call on the same day returns false
            // even when updates exist. It uses m_ArrayList as already built and does not re-read
            // the product list.
            if (m_CheckerOption[2] == 1 && m_RegHelper.getProdUpdateCheckDate() < RegistryHelper.m_DateTimeNow)
            {
                foreach (UpdateInfoItem updateInfo in m_ArrayList)
                {
                    // For example, an item with oldVersion 1 (a missing registry value) and
                    // newVersion 2 makes the result true.
                    if (updateInfo.oldVersion < updateInfo.newVersion)
                    {
                        result = true;
                        break;
                    }
                }

                // Set whether or not an update was found.
                m_RegHelper.refreshProdUpdateCheckDate();

            }

            return result;
        }
        //---------------------------------------------------
        public string getTranslatorUpdateUri(string productId)
        {
            // This rescans the same way as the dictionary URI, for translation and legal products.
            m_StrTranslatorUpdateUri = "";
            hasTranslatorUpdate(productId);

            return m_StrTranslatorUpdateUri;
        }

        public bool hasTranslatorUpdate(string productId)
        {
            bool result = false;

            // Gated by the same option byte, with the same rule, as hasDictionaryUpdate.
            if (m_CheckerOption[2] == 0)
            {
                return result;
            }

            XmlTextReader xmlReader = getInformationXmlReader();
            if (xmlReader != null)
            {

                string type = "";
                string root = "";

                while (xmlReader.Read())
                {

                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.LocalName)
                        {
                            case "DATA":
                                break;

                            case "GROUP":
                                type = xmlReader.GetAttribute("TYPE");
                                root = xmlReader.GetAttribute("ROOT");
                                break;

                            case "ITEM":
                                if (type == "TRANSLATION")
                                {
                                    string key = root + xmlReader.GetAttribute("CHILD");

                                    // Translation and LAW items are matched by comparing their ID
                                    // attribute with productId as an ordinal string, with no
                                    // registry lookup.
                                    if (xmlReader.GetAttribute("ID") == productId)
                                    {
                                        string value = m_RegHelper.getStringValue(key, xmlReader.GetAttribute("KEY"));
                                        if (File.Exists(value))
                                        {
                                            int oldUpdate = m_RegHelper.getIntValue(key, xmlReader.GetAttribute("OLDUPDATE"));
                                            if (oldUpdate == 0) { oldUpdate = 1; }

                                            int lastUpdate = int.Parse(xmlReader.GetAttribute("LASTUPDATE"));

                                            if (oldUpdate < lastUpdate)
                                            {
                                                result = true;
                                                m_StrTranslatorUpdateUri = xmlReader.GetAttribute("UPDATEURI");
                                            }
                                        }
                                    }
                                }
                                else if (type == "LAW")
                                {
                                    string key = root + xmlReader.GetAttribute("CHILD");

                                    if (xmlReader.GetAttribute("ID") == productId)
                                    {
                                        string value = m_RegHelper.getStringValue(key, xmlReader.GetAttribute("KEY"));
                                        if (File.Exists(value))
                                        {
                                            int oldUpdate = m_RegHelper.getIntValue(key, xmlReader.GetAttribute("OLDUPDATE"));
                                            // For LAW items a missing installed value counts as
                                            // 2000 rather than 1, so LASTUPDATE 2001 reports an
                                            // update while 1999 does not.
                                            if (oldUpdate == 0) { oldUpdate = 2000; }

                                            int lastUpdate = int.Parse(xmlReader.GetAttribute("LASTUPDATE"));

                                            if (oldUpdate < lastUpdate)
                                            {
                                                result = true;
                                                m_StrTranslatorUpdateUri = xmlReader.GetAttribute("UPDATEURI");
                                            }
                                        }
                                    }


                                }
                                break;
                        }
                    }
                }

                xmlReader.Close();
            }

            return result;
        }
        //---------------------------------------------------
        public int hasNewsUpdate()
        {
            // A sum of findings: 1 for each new NEWS entry, plus 2 for the first new limited
            // entry. For example, two new NEWS entries followed by a new limited entry give 1 + 1
            // + 2 = 4.
            int result = 0;
            bool limitedNewsEndFlag = true;
            // Read once before the scan, so refreshing the stored date inside the loop does not
            // affect the comparisons that follow.
            int lastCheckDate = m_RegHelper.getNewsCheckDate();


            XmlTextReader xmlReader = getNewsXmlReader();
            if (xmlReader != null)
            {
                // The non-short-circuit & calls Read before it tests the flag. Once a limited
                // entry is found, the flag ends the loop, so NEWS entries after it are not
                // counted.
                while (xmlReader.Read() & limitedNewsEndFlag)
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.LocalName)
                        {
                            case "DATA":
                                break;

                            case "NEWS":
                                // When byte 1 is zero, NEWS entries are skipped, but the scan
                                // still continues for limited news.
                                if (m_CheckerOption[1] != 0)
                                {
                                    int newsDate = int.Parse(xmlReader.GetAttribute("DATE"));
                                    // New means dated after the last check and not after today.
                                    // With a last check of 0, for example, every entry dated up to
                                    // today counts.
                                    if (newsDate > lastCheckDate && newsDate <= RegistryHelper.m_DateTimeNow)
                                    {
                                        result += 1;
                                        // Each counted entry stores today as the last check, so a
                                        // repeat call on the same day finds none of them new.
                                        m_RegHelper.refreshNewsCheckDate();
                                    }
                                }
                                break;

                            case "LIMITEDNEWS":
                                // Byte 0 gates limited news. A limited entry applies only when one
                                // of its comma-separated IDs is an installed product in m_IdHash.
                                if (m_CheckerOption[0] != 0)
                                {
                                    string[] ids = xmlReader.GetAttribute("ID").Split(',');
                                    if (ids != null)
                                    {
                                        foreach (string id in ids)
                                        {
                                            if (m_IdHash.ContainsKey(id))
                                            {
                                                // DATE is parsed only after an ID matches, so the
                                                // date of an entry for no installed product is never
                                                // read.
                                                int limitedDate = int.Parse(xmlReader.GetAttribute("DATE"));

                                                if (limitedDate > lastCheckDate && limitedDate <= RegistryHelper.m_DateTimeNow)
                                                {
                                                    result += 2;
                                                    limitedNewsEndFlag = false;
                                                    m_RegHelper.refreshNewsCheckDate();
                                                    break;
                                                }
                                            }
                                        }

                                    }
                                }
                                break;
                        }

                    }
                }
                xmlReader.Close();
            }

            return result;

        }

        private XmlTextReader getInformationXmlReader()
        {
            // isLocalDataExists runs first on every call and creates the folders that the write
            // below needs. A download happens when the cache file or its folders were missing, or
            // when the last download day is before today.
            if (!isLocalDataExists() || m_RegHelper.getInformationCheckDate() < RegistryHelper.m_DateTimeNow)
            {
                // Stored before the download, so a failed download is not retried until the next
                // day unless the local file is missing.
                m_RegHelper.refreshInformationCheckDate();

                string address = m_RegHelper.getInformationUri() + m_InfoXmlName;
                Stream serverdata = null;

                try
                {
                    WebClient wc = new WebClient();
                    serverdata = wc.OpenRead(address);

                }
                catch (Exception)
                {
                    // A failed request returns null even when an older local copy exists.
                    return null;
                }

                if (serverdata != null)
                {
                    using (StreamReader reader = new StreamReader(serverdata))
                    using (StreamWriter writer = new StreamWriter(new FileStream(m_InfoDataFullPath, FileMode.Create, FileAccess.Write)))
                    {
                        // The response is read as text and rewritten to the cache file, replacing
                        // any earlier copy.
                        writer.Write(reader.ReadToEnd());
                    }

                }
            }
            try
            {
                // Opening fails when no cache file exists, and null is returned. Callers close the
                // returned reader when they are done.
                XmlTextReader xmlReader = new XmlTextReader(new FileStream(m_InfoDataFullPath, FileMode.Open, FileAccess.Read));
                // No external DTDs or entities are fetched while parsing.
                xmlReader.XmlResolver = null;
                return xmlReader;
            }
            catch
            {
                return null;
            }

        }
        //---------------------------------------------------
        private XmlTextReader getNewsXmlReader()
        {
            // Fetched on every call with no local cache, unlike the product list.
            string address = m_RegHelper.getNewsUri() + m_NewsInfoXmlName;
            Stream serverdata = null;

            try
            {
                WebClient wc = new WebClient();
                serverdata = wc.OpenRead(address);

            }
            catch (Exception)
            {
                return null;
            }

            if (serverdata != null)
            {
                // The reader parses the network stream directly, so the caller's Close also closes
                // the response stream.
                XmlTextReader xmlReader = new XmlTextReader(serverdata);
                xmlReader.XmlResolver = null;
                return xmlReader;
            }

            return null;
        }


        /// <summary>
        /// Creates the two folders as a side effect. It returns false if any of the three parts was
        /// missing, so a first run always triggers a download.
        /// </summary>
        private bool isLocalDataExists()
        {
            bool result = true;

            string path = m_UserFolderPath + m_LvFolderPath;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                result = false;
            }

            path += m_InfoFolderPath;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                result = false;
            }

            path += m_DataFilePath;
            if (!File.Exists(path))
            {
                result = false;
            }

            return result;

        }

        /// <summary>
        /// Builds m_ArrayList and m_IdHash from items of every GROUP type, not only dictionaries.
        /// It keeps an item only when its installed file exists and its ID has not been added yet.
        /// </summary>
        private void loadInformationData()
        {
            XmlTextReader xmlReader = getInformationXmlReader();
            if (xmlReader != null)
            {

                string root = "";
                string type = "";
                while (xmlReader.Read())
                {

                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.LocalName)
                        {
                            case "DATA":
                                break;

                            case "GROUP":
                                root = xmlReader.GetAttribute("ROOT");
                                type = xmlReader.GetAttribute("TYPE");
                                break;

                            case "ITEM":
                                string key = root + xmlReader.GetAttribute("CHILD");
                                string value = m_RegHelper.getStringValue(key, xmlReader.GetAttribute("KEY"));
                                string id = xmlReader.GetAttribute("ID");



                                // An ID already in m_IdHash is skipped, so the first accepted item
                                // for an ID wins. A filtered-out item does not record its ID, so a
                                // later item with the same ID can still be added.
                                if (File.Exists(value) && !m_IdHash.Contains(id))
                                {
                                    // Translation items whose ID starts with KoryaV28 skip the
                                    // product-name filter below and are added.
                                    bool bAskv = id.StartsWith("KoryaV28");
                                    string appName = xmlReader.GetAttribute("NAME");
                                    bool isTranslator = type.Equals("TRANSLATION");
                                    bool addItem = true;

                                    if (isTranslator)
                                    {
                                        // The installed product's name is read from
                                        // ROOT\ID\ProductInfo, value ProductName.
                                        string subkey = root + "\\" + id + "\\ProductInfo";
                                        if (!bAskv)
                                        {
                                            // && binds tighter than ||. The branch is taken when
                                            // the ID starts with KoryaV20P and ProductName
                                            // contains the first literal, or, for any ID, when
                                            // ProductName contains the second literal.
                                            if (id.StartsWith("KoryaV20P") && m_RegHelper.getStringValue(subkey, "ProductName").IndexOf("10カ国語") != -1 || m_RegHelper.getStringValue(subkey, "ProductName").IndexOf("900万＆10カ国") != -1)
                                            {
                                                // In this branch the item's NAME must be part of the
                                                // fixed literal. The displayed name becomes the part
                                                // of ProductName before its first space.
                                                addItem = "一発翻訳！10カ国語ワールドパック".IndexOf(xmlReader.GetAttribute("NAME")) != -1;
                                                appName = (m_RegHelper.getStringValue(subkey, "ProductName").Split(' ')[0]);
                                            }
                                            else
                                            {
                                                // Otherwise the item is kept only when the installed
                                                // ProductName contains the item's NAME.
                                                addItem = m_RegHelper.getStringValue(subkey, "ProductName").IndexOf(xmlReader.GetAttribute("NAME")) != -1;
                                            }
                                        }
                                    }

                                    if (addItem)
                                    {

                                        UpdateInfoItem item = new UpdateInfoItem();

                                        item.AppName = appName;
                                        item.oldVersion = m_RegHelper.getIntValue(key, xmlReader.GetAttribute("OLDUPDATE"));
                                        item.newVersion = int.Parse(xmlReader.GetAttribute("LASTUPDATE"));

                                        // A missing installed value is treated as version 1, as in
                                        // the update checks.
                                        if (item.oldVersion == 0) { item.oldVersion = 1; }

                                        // Up-to-date items get only a status comment. Items with a
                                        // newer LASTUPDATE also get link text and UPDATEURI as the
                                        // link.
                                        if (item.oldVersion >= item.newVersion)
                                        {
                                            item.comment = "最新バージョンを利用中です。";
                                        }
                                        else if (item.oldVersion < item.newVersion)
                                        {
                                            item.comment = "新しいアップデートが見つかりました。";
                                            item.linkText = "サポートページからダウンロードする";
                                            item.linkUrl = xmlReader.GetAttribute("UPDATEURI");
                                        }

                                        m_ArrayList.Add(item);
                                        // The value is unused; the key marks the ID as listed.
                                        m_IdHash.Add(id, null);
                                    }
                                }
                                break;
                        }
                    }
                }

                xmlReader.Close();
            }

        }

        //---------------------------------------------------
        public void saveCheckerOptionState(Byte[] state)
        {
            // Affects instances created later; this instance keeps the options read in its
            // constructor.
            m_RegHelper.saveCheckerOptionState(state);
        }

        public Byte[] loadCheckerOptionState()
        {
            // Returns {1, 1, 1}, with all checks on, when no valid value is stored.
            return m_RegHelper.loadCheckerOptionState();
        }

#region Notification

        public void SetNotifyLVNotificationAPP(bool enabled)
        {
            m_RegHelper.SetNotifyLVNotificationAPP(enabled);
        }
        /// <summary>
        /// DalleTia.NotificationAPPレジストリキーの存在チェック
        /// </summary>
        /// <returns>DalleTia.NotificationAPPレジストリキー</returns>
        public bool VisibleLVNotificationAPPKey( ref bool checkEnabled )
        {
            return m_RegHelper.VisibleLVNotificationAPPKey(ref checkEnabled);
        }

#endregion

    }

    /// <summary>
    /// Install data and server URIs are read from HKEY_LOCAL_MACHINE through the 32-bit view.
    /// Last-check dates, options and notification settings are kept per user under
    /// HKEY_CURRENT_USER.
    /// </summary>
    internal class RegistryHelper
    {
        const string m_AppKey = @"SOFTWARE\DalleTia_Corp\LVNotificationChecker";
        const string m_CheckerOptionKey = "CheckerOptionState";

        const string m_InfoDateKey = "InformationLastDate";
        const string m_InfoUriKey = "InformationURI";

        const string m_NewsDateKey = "NewsLastDate";
        const string m_NewsUriKey = "NewsURI";

        const string m_ProdUpdateKey = "ProdLastDate";

        const string NOTIFICATIONS_LV_NOTIFICATIONAPP_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings\DalleTia.NotificationAPP";
        const string NOTIFICATIONS_LV_ENABLED_NAME = "Enabled";

        /// <summary>
        /// Today as a yyyymmdd integer; month 12 and day 31, for example, give 1231 as the last
        /// four digits, so numeric comparison orders days. It is computed once per process, so a
        /// process that runs past midnight keeps the earlier day.
        /// </summary>
        public static int m_DateTimeNow = DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day;

        /// <summary>
        /// Each method reassigns this field and closes it before returning, so it carries nothing
        /// between calls.
        /// </summary>
        Microsoft.Win32.RegistryKey m_RegKey;

        /// <summary>
        /// True when the key exists in the 32-bit HKEY_LOCAL_MACHINE view. The key is opened only
        /// to check, then closed.
        /// </summary>
        public bool isExistKey(String key)
        {
            bool result = false;

            Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            m_RegKey = localKey32.OpenSubKey(key);
            localKey32.Close();

            if (m_RegKey != null)
            {
                result = true;
                m_RegKey.Close();
            }

            return result;
        }

        public int getIntValue(String rootKey, String valueKey)
        {
            int result = 0;

            Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            m_RegKey = localKey32.OpenSubKey(rootKey);
            localKey32.Close();
            if (m_RegKey != null)
            {
                // Returns 0 when the key or the value is missing. The cast throws
                // InvalidCastException when the value is not a DWORD.
                result = (int)m_RegKey.GetValue(valueKey, 0);
                m_RegKey.Close();
            }

            return result;
        }

        public string getStringValue(String rootKey, String valueKey)
        {
            string result = "";

            Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            m_RegKey = localKey32.OpenSubKey(rootKey);
            localKey32.Close();
            if (m_RegKey != null)
            {
                // Returns an empty string when the key or the value is missing. The cast throws
                // for values that are not strings.
                result = (string)m_RegKey.GetValue(valueKey, "");
                m_RegKey.Close();
            }

            return result;
        }

        //-------------------------------------------------------
        public string getNewsUri()
        {
            string result = "";

            Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            m_RegKey = localKey32.OpenSubKey(m_AppKey);
            localKey32.Close();
            if (m_RegKey != null)
            {
                // The built-in default applies only when the key exists without this value. When
                // the key itself is missing, the method returns an empty string.
                result = (string)m_RegKey.GetValue(m_NewsUriKey, @"https://www.vendor.example/rss/");
                m_RegKey.Close();
            }

            return result;
        }

        public int getNewsCheckDate()
        {
            int result = 0;

            // CreateSubKey opens the per-user key or creates it, so the first call also creates
            // it. A missing date reads as 0, which is earlier than any day.
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                result = (int)m_RegKey.GetValue(m_NewsDateKey, 0);
                m_RegKey.Close();
            }

            return result;
        }

        public void refreshNewsCheckDate()
        {
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                // Stored as a DWORD, which the date getters cast back to int.
                m_RegKey.SetValue(m_NewsDateKey, m_DateTimeNow);
                m_RegKey.Close();
            }
        }

        public int getProdUpdateCheckDate()
        {
            int result = 0;

            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                result = (int)m_RegKey.GetValue(m_ProdUpdateKey, 0);
                m_RegKey.Close();
            }

            return result;
        }

        public void refreshProdUpdateCheckDate()
        {
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                m_RegKey.SetValue(m_ProdUpdateKey, m_DateTimeNow);
                m_RegKey.Close();
            }
        }


        //-------------------------------------------------------
        public string getInformationUri()
        {
            string result = "";

            Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            m_RegKey = localKey32.OpenSubKey(m_AppKey);
            localKey32.Close();
            if (m_RegKey != null)
            {
                // The same default rule applies as in getNewsUri.
                result = (string)m_RegKey.GetValue(m_InfoUriKey, @"https://www.vendor.example/online/win/");
                m_RegKey.Close();
            }

            return result;
        }

        public int getInformationCheckDate()
        {
            int result = 0;

            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                result = (int)m_RegKey.GetValue(m_InfoDateKey, 0);
                m_RegKey.Close();
            }

            return result;
        }

        public void refreshInformationCheckDate()
        {
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                m_RegKey.SetValue(m_InfoDateKey, m_DateTimeNow);
                m_RegKey.Close();
            }
        }

        //-------------------------------------------------------
        public void saveCheckerOptionState(Byte[] state)
        {
            // Arrays shorter than three bytes are ignored and nothing is written. Only the first
            // three bytes are kept.
            if (state == null || state.Length < 3)
            {
                return;
            }

            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                Byte[] saveValue = new Byte[3];
                saveValue[0] = state[0];
                saveValue[1] = state[1];
                saveValue[2] = state[2];

                // A byte array is stored as REG_BINARY, which loadCheckerOptionState reads back as
                // Byte[].
                m_RegKey.SetValue(m_CheckerOptionKey, saveValue);
                m_RegKey.Close();
            }

        }

        public Byte[] loadCheckerOptionState()
        {
            Byte[] result = {1, 1, 1};

            m_RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_AppKey);
            if (m_RegKey != null)
            {
                Byte[] regValue = (Byte[])m_RegKey.GetValue(m_CheckerOptionKey, null);
                if (regValue != null && regValue.Length >= 3)
                {
                    // A stored array longer than three bytes is returned whole.
                    result = regValue;
                }

                m_RegKey.Close();

            }

            return result;
        }

#region Notification

        /// <summary>
        /// DalleTia.NotificationAPPレジストリキーのEnabledを 設定する
        /// </summary>
        /// <param name="enabled"></param>
        public void SetNotifyLVNotificationAPP( bool enabled )
        {
            // Opened for writing only if it already exists. A missing key is not created, and the
            // call then does nothing.
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( NOTIFICATIONS_LV_NOTIFICATIONAPP_KEY, true );
            if (m_RegKey != null)
            {
                if (enabled)
                {
                    m_RegKey.SetValue(NOTIFICATIONS_LV_ENABLED_NAME, 1);
                }
                else
                {
                    m_RegKey.SetValue(NOTIFICATIONS_LV_ENABLED_NAME, 0);
                }
                m_RegKey.Close();

            }
        }

        /// <summary>
        /// DalleTia.NotificationAPPレジストリキーの存在チェック
        /// </summary>
        /// <returns>DalleTia.NotificationAPPレジストリキー</returns>
        public bool VisibleLVNotificationAPPKey( ref bool checkEnabled )
        {
            bool result = false;
            m_RegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( NOTIFICATIONS_LV_NOTIFICATIONAPP_KEY );
            if ( m_RegKey != null )
            {
                result = true;

                // A missing Enabled value counts as enabled. When the key is absent, checkEnabled
                // is left as the caller passed it.
                checkEnabled = ( int )m_RegKey.GetValue( NOTIFICATIONS_LV_ENABLED_NAME, 1 ) == 1;

                m_RegKey.Close();

            }

            return result;
        }
        //-------------------------------------------------------

#endregion

    }

    /// <summary>
    /// The update and news queries implemented by InformationManager. The URI getters return an
    /// empty string when their scan finds no update.
    /// </summary>
    public interface InformationManagerInterface
    {

        int hasNewsUpdate();

        bool hasDictionaryUpdate(int dictId);
        string getDictionaryUpdateUri(int dictId);

        bool CheckInstalledVersionAgainstLatest();

        bool hasTranslatorUpdate(string productId);
        string getTranslatorUpdateUri(string productId);
    }

    /// <summary>
    /// One row of the update list, filled by loadInformationData. linkText and linkUrl stay empty
    /// unless newVersion exceeds oldVersion.
    /// </summary>
    public class UpdateInfoItem
    {
        public string AppName = "";
        /// <summary>
        /// The installed update number from the registry, with 0 replaced by 1.
        /// </summary>
        public int oldVersion;
        /// <summary>
        /// LASTUPDATE from the product list.
        /// </summary>
        public int newVersion;
        public string comment = "";
        public string linkText = "";
        public string linkUrl = "";
        public int productId;
    }
}
