/*
 * Keeps a local copy of downloaded levels in isolated storage under Levels/<device>/<name>.
 * QueryNewLevels fetches an XML index asynchronously and, for each level with a plain name,
 * compares the date stored in the first 8 bytes of the local file with the index date. It
 * downloads the file again when the dates differ or the local file cannot be read. Each stored
 * file is an Int64 date followed by the level bytes, and LoadLevel skips that header before
 * passing on the stream. Failures in any step are swallowed, so a bad network or malformed index
 * simply leaves the stored levels as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Xml.Linq;

namespace Portal_2D.Online
{
    public static class LevelDownloader
    {
        /// <summary>
        /// Receives the storage path of each level once its download has been written, called from
        /// the response callback.
        /// </summary>
        public static Action<String> OnNewLevel;

        public static void QueryNewLevels()
        {
            // A failure here is ignored; the callback below still tries to create each device
            // folder inside Levels.
            try
            {
                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isolatedStorage.DirectoryExists("Levels"))
                        isolatedStorage.CreateDirectory("Levels");
                }
            }
            catch
            {
            }
            WebRequest request = WebRequest.Create("http://www.ixvevan.com/Apps/Portals2D/query_models.php?Version=2");
            request.BeginGetResponse((ar) =>
            {
                try
                {
                    using (WebResponse response = request.EndGetResponse(ar))
                    using (Stream rstream = response.GetResponseStream())
                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // The index is read as <levels> holding <device id> elements, each holding
                        // <level name date> elements; a missing id or name attribute throws and
                        // the outer catch ends the whole pass.
                        XDocument doc = XDocument.Load(rstream);
                        XElement dir = doc.Element("levels");
                        foreach (XElement dev in dir.Elements("device"))
                        {
                            // Ids and names go straight into storage paths, so anything that could
                            // step outside the Levels folder is skipped.
                            if (!IsPlainName(dev.Attribute("id").Value))
                                continue;
                            String path = "Levels/" + dev.Attribute("id").Value;
                            if (!isolatedStorage.DirectoryExists(path))
                                isolatedStorage.CreateDirectory(path);
                            foreach (XElement lvl in dev.Elements("level"))
                            {
                                if (!IsPlainName(lvl.Attribute("name").Value))
                                    continue;
                                String levelPath = path + "/" + lvl.Attribute("name").Value;
                                // A missing or non-numeric date stays 0, which still triggers a
                                // download when the stored date is something else.
                                long date = 0;
                                try { date = long.Parse(lvl.Attribute("date").Value); }
                                catch { }
                                bool downFile = true;
                                if (isolatedStorage.FileExists(levelPath))
                                {
                                    try
                                    {
                                        using (Stream local = isolatedStorage.OpenFile(levelPath, FileMode.Open, FileAccess.Read))
                                        using (BinaryReader reader = new BinaryReader(local))
                                        {
                                            // The first 8 bytes hold the date the file was saved
                                            // with; a read error leaves downFile true, so an
                                            // unreadable copy is fetched again.
                                            long localDate = reader.ReadInt64();
                                            downFile = localDate != date;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (downFile)
                                    DownloadFile(levelPath, "http://www.ixvevan.com/Apps/Portals2D/levels/" + dev.Attribute("id").Value + "/" + lvl.Attribute("name").Value, date);
                            }

                        }
                    }
                }
                catch
                {
                }
            }, null);
        }
        /// <summary>
        /// Accepts a non-empty name without '/' or '\\' that is not "." or "..": "lvl1" passes,
        /// "a/b" and ".." fail.
        /// </summary>
        private static bool IsPlainName(String name)
        {
            return !String.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(new char[] { '/', '\\' }) < 0;
        }
        private static void DownloadFile(String levelPath, String url, long date)
        {
            // The expected date goes along as a query parameter, e.g. url?date=0 when the index
            // gave no usable date.
            WebRequest request = WebRequest.Create(url + "?date=" + date);
            request.BeginGetResponse((ar) =>
            {
                try
                {
                    using (WebResponse response = request.EndGetResponse(ar))
                    using (Stream rstream = response.GetResponseStream())
                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    using (IsolatedStorageFileStream local = isolatedStorage.CreateFile(levelPath))
                    {
                        BinaryWriter writer = new BinaryWriter(local);
                        // The date goes in once the whole level is written, so a cut-off copy is
                        // fetched again.
                        writer.Write(-1L);
                        // The level bytes land after the 8-byte placeholder, since the writer has
                        // already moved the position past it.
                        rstream.CopyTo(local);
                        // Rewinding to the start lets the real date overwrite the -1 placeholder.
                        local.Position = 0;
                        writer.Write(date);
                        if (OnNewLevel != null)
                            OnNewLevel(levelPath);
                    }
                }
                catch
                {
                }
            }, null);
        }
        /// <summary>
        /// Opens Levels/default/&lt;name&gt;.txt, skips its 8-byte date and hands the stream to
        /// withStream, which must finish with it before returning because the stream is then
        /// disposed. A missing file returns without calling withStream, and exceptions, including
        /// those thrown by withStream, are swallowed.
        /// </summary>
        public static void LoadLevel(String name, Action<Stream> withStream)
        {
            try
            {
                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    String levelPath = "Levels/default/" + name + ".txt";
                    if (!isolatedStorage.FileExists(levelPath))
                        return;
                    using (Stream local = isolatedStorage.OpenFile(levelPath, FileMode.Open, FileAccess.Read))
                    using (BinaryReader reader = new BinaryReader(local))
                    {
                        reader.ReadInt64();
                        withStream(local);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
