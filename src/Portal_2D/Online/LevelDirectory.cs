/*
 * Keeps a local directory of online levels and authors, fetched as XML from a web service and
 * cached in isolated storage. GetAuthor and GetLevel create entries on first request in id-keyed
 * dictionaries, so the three lists, the cache and the XML all share one object per id. Web
 * callbacks arrive off the game thread, so list changes and OnLevelsUpdated are queued on
 * Game1.Game.OnFrame. The static constructor loads the cache, and SaveState writes it, both
 * through Serialize.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Xna.Framework;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System.Net;
using System.Text;
using Microsoft.Phone.Info;

namespace Portal_2D.Online
{
    public static class LevelDirectory
    {
        /// <summary>
        /// Page size: each request asks for this many levels, and GetNextPage derives the page
        /// index from it.
        /// </summary>
        public const int LevelsToDL = 20;
        static string userId = null;
        static Dictionary<int, AuthorEntry> authors = new Dictionary<int, AuthorEntry>();
        static Dictionary<int, LevelEntry> levels = new Dictionary<int, LevelEntry>();

        public static Action OnLevelsUpdated;

        /// <summary>
        /// Any failure, including a missing cache file, is swallowed and leaves the directory
        /// empty.
        /// </summary>
        static LevelDirectory()
        {
            // Load cache file
            try
            {
                using (IsolatedStorageFile saveStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream saveStream = saveStore.OpenFile("levelDirectory.cache", FileMode.Open, FileAccess.Read))
                {
                    Serializer reader = new SerialReader(new BinaryReader(saveStream));
                    Serialize(reader);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites the previous cache; any exception is swallowed.
        /// </summary>
        public static void SaveState()
        {
            try
            {
                using (IsolatedStorageFile saveStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream saveStream = saveStore.OpenFile("levelDirectory.cache", FileMode.Create, FileAccess.Write))
                {
                    Serializer writer = new SerialWriter(new BinaryWriter(saveStream));
                    Serialize(writer);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs in both directions. When writing, counts and ids come from the collections; when
        /// reading, the read values replace them. The order (authors, local author, levels, then
        /// the three lists) must match in both directions, and cross references are stored only as
        /// ids.
        /// </summary>
        private static void Serialize(Serializer serializer)
        {
            // Only the level dictionary is cleared when reading; known authors are kept and reused
            // by id.
            if (serializer.IsReading) levels.Clear();
            // Authors
            int authorCount = authors.Count;
            serializer.Serialize(ref authorCount);
            for (int i = 0; i < authorCount; i++)
            {
                // Writing takes the i-th dictionary entry's id. When reading, the read value
                // replaces it, and GetAuthor registers that author.
                int authorId = i < authors.Count ? authors.Values.ElementAt(i).Id : -1;
                serializer.Serialize(ref authorId);
                AuthorEntry author = GetAuthor(authorId);
                serializer.Serialize(ref author.Name);
            }

            // Local Author
            int localAuthorId = LocalAuthor != null ? LocalAuthor.Id : -1;
            // LocalAuthor is reassigned only when this call returns true.
            if (serializer.Serialize(ref localAuthorId))
                LocalAuthor = GetAuthor(localAuthorId);

            // Levels
            int levelCount = levels.Count;
            serializer.Serialize(ref levelCount);
            for (int i = 0; i < levelCount; i++)
            {
                int levelId = i < levels.Count ? levels.Values.ElementAt(i).Id : -1;
                serializer.Serialize(ref levelId);
                LevelEntry level = GetLevel(levelId);
                serializer.Serialize(ref level.Name);
                serializer.Serialize(ref level.Data);
                // -1 marks a level without an author; reading -1 leaves Author unchanged.
                int authorId = level.Author != null ? level.Author.Id : -1;
                serializer.Serialize(ref authorId);
                if(authorId != -1) level.Author = GetAuthor(authorId);
            }

            // Lists
            SerializeLevelReferenceList(serializer, PopularLevels);
            SerializeLevelReferenceList(serializer, NewestLevels);
            SerializeLevelReferenceList(serializer, MyLevels);
        }

        /// <summary>
        /// Only ids are stored. On reading, each id resolves through GetLevel, which creates an
        /// empty entry if the level section lacked it.
        /// </summary>
        private static void SerializeLevelReferenceList(Serializer serializer, List<LevelEntry> levels)
        {
            if (serializer.IsReading) levels.Clear();
            int count = levels.Count;
            serializer.Serialize(ref count);
            for (int i = 0; i < count; i++)
            {
                int id = i < levels.Count ? levels[i].Id : -1;
                serializer.Serialize(ref id);
                LevelEntry level = GetLevel(id);
                if (serializer.IsReading) levels.Add(level);
            }
        }

        /// <summary>
        /// Computed once: 32 characters from index 2 of a string read from UserExtendedProperties.
        /// If the value is missing or too short, the exception is caught and "Unknown" is kept for
        /// the session.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if (userId == null)
                {
                    try
                    {
                        string idStr = UserExtendedProperties.GetValue("ANID") as string;
                        userId = idStr.Substring(2, 32);
                        
                    }
                    catch { userId = "Unknown"; }
                }
                return userId;
            }
        }
        public static string LocalName
        {
            get { return LocalAuthor == null ? DeviceId : LocalAuthor.Name; }
        }
        public static AuthorEntry LocalAuthor = null;

        public class AuthorEntry
        {
            public int Id;
            public string Name;
        }
        public class LevelEntry
        {
            public int Id;
            public string Name;
            public AuthorEntry Author;
            public string Data;
        }

        /// <summary>
        /// Lookup-or-create: an unknown id gets a new nameless entry that is stored at once, so
        /// later calls with that id, even -1, return the same object.
        /// </summary>
        public static AuthorEntry GetAuthor(int id)
        {
            if (authors.ContainsKey(id)) return authors[id];
            AuthorEntry entry = new AuthorEntry() { Id = id };
            authors.Add(id, entry);
            return entry;
        }
        public static LevelEntry GetLevel(int id)
        {
            if (levels.ContainsKey(id)) return levels[id];
            LevelEntry ent = new LevelEntry() { Id = id };
            levels.Add(id, ent);
            return ent;
        }

        public static List<LevelEntry> PopularLevels = new List<LevelEntry>(), MyLevels = new List<LevelEntry>(), NewestLevels = new List<LevelEntry>();

        /// <summary>
        /// Clears only the three lists; entries stay in the dictionaries.
        /// </summary>
        static void ClearLevels()
        {
            PopularLevels.Clear();
            MyLevels.Clear();
            NewestLevels.Clear();
        }

        /// <summary>
        /// Children the default branch of ProcessData visits, in this order, so authors come before
        /// the levels that reference them.
        /// </summary>
        static string[] importantTags = new string[] { "authors", "levels", "popular_levels", "my_levels", "newest_levels" };
        /// <summary>
        /// True while a top-level ProcessData call runs, so nested calls neither reset levelChanges
        /// nor raise OnLevelsUpdated.
        /// </summary>
        static bool hasParentProcessor = false;
        static bool levelChanges = false;
        /// <summary>
        /// Dispatches on element name. An unrecognised root, such as the response document, visits
        /// each important child recursively. If any level name, data or list membership changed, it
        /// then queues OnLevelsUpdated on the next frame. Values that fail to parse keep their
        /// defaults.
        /// </summary>
        private static void ProcessData(XElement rootXml)
        {
            bool rootCall = !hasParentProcessor;
            hasParentProcessor = true;
            if (rootCall) levelChanges = false;
            switch (rootXml.Name.LocalName)
            {
                case "authors":
                    foreach (XElement ele in rootXml.Elements("author"))
                    {
                        int id = -1;
                        try { id = int.Parse(ele.ElementOrAttribute("id")); }
                        catch { }
                        string name = null, deviceId = null;
                        try { name = ele.ElementOrAttribute("name"); }
                        catch { }
                        try { deviceId = ele.ElementOrAttribute("device_id"); }
                        catch { }
                        if (!string.IsNullOrEmpty(name))
                        {
                            AuthorEntry author = GetAuthor(id);
                            author.Name = name;
                            // Any device_id on an author marks that author as the local one.
                            if (deviceId != null) LocalAuthor = author;
                        }
                    }
                    break;
                case "levels":
                case "popular_levels":
                case "my_levels":
                case "newest_levels":
                    // Stays null for plain "levels", which updates entries without adding them to
                    // a list.
                    List<LevelEntry> levels = null;
                    switch (rootXml.Name.LocalName)
                    {
                        case "popular_levels": levels = PopularLevels; break;
                        case "my_levels": levels = MyLevels; break;
                        case "newest_levels": levels = NewestLevels; break;
                    }
                    foreach (XElement ele in rootXml.Elements("level"))
                    {
                        int id = -1;
                        try { id = int.Parse(ele.ElementOrAttribute("id")); }
                        catch { }
                        string name = null, data = null;
                        try { name = ele.ElementOrAttribute("name"); }
                        catch { }
                        try
                        {
                            // Data becomes the whole level element written as XML text, not only
                            // its data child, and is set only when that child exists.
                            if (ele.Element("data") != null)
                            {
                                using (StringWriter sw = new StringWriter())
                                {
                                    using (XmlWriter xw = XmlWriter.Create(sw)) ele.WriteTo(xw);
                                    data = sw.GetStringBuilder().ToString();
                                }
                            }
                        }
                        catch { }
                        int auth = -1; try { auth = int.Parse(ele.ElementOrAttribute("author")); } catch { }
                        LevelEntry entry = null;
                        // Elements whose id is missing or unparsable (left at -1) are skipped.
                        if (id >= 0) entry = GetLevel(id);
                        if (entry != null)
                        {
                            if (!string.IsNullOrEmpty(name))
                            {
                                levelChanges |= entry.Name != name;
                                entry.Name = name;
                            }
                            if (!string.IsNullOrEmpty(data))
                            {
                                levelChanges |= entry.Data != data;
                                entry.Data = data;
                            }
                            if (auth >= 0) entry.Author = GetAuthor(auth);
                            // Contains compares references, which works because GetLevel returns
                            // one object per id. A listed level is neither added again nor moved.
                            if (levels != null && !levels.Contains(entry))
                            {
                                levelChanges = true;
                                levels.Add(entry);
                            }
                        }
                    }
                    break;
                default:
                    try
                    {
                        for (int i = 0; i < importantTags.Length; i++)
                        {
                            XElement element = rootXml.Element(importantTags[i]);
                            if (element != null) ProcessData(element);
                        }
                    }
                    catch (Exception) { }
                    // Only the outermost call reports, once, after all children, and the callback
                    // is queued so listeners run on the game thread.
                    if (rootCall && levelChanges)
                    {
                        Game1.Game.OnFrame += () =>
                            {
                                if (OnLevelsUpdated != null) OnLevelsUpdated();
                            };
                        levelChanges = false;
                    }
                    if (rootCall) hasParentProcessor = false;
                    break;
            }
        }

        /// <summary>
        /// Non-null while a download is in flight, and calling it aborts the request. It is cleared
        /// when the response is applied or fails.
        /// </summary>
        static Action cancelGettingLevels = null;
        public static bool IsGettingLevels { get { return cancelGettingLevels != null; } }
        /// <summary>
        /// Page 0 also requests authors and, when applied, clears the three lists before merging;
        /// later pages append. The offset is page * LevelsToDL, so page 2 starts at 40. rnd changes
        /// with the clock so successive URLs differ. ProcessData and onComplete run via OnFrame. A
        /// failure only clears the in-flight state, and onComplete is not called.
        /// </summary>
        public static void BeginGettingData(int page, Action onComplete)
        {
            WebRequest request = WebRequest.Create("http://levels.example/Apps/Portals2D/GetLevels.php?" + (page == 0 ? "authors" : "") + "&device_id=" + DeviceId +
                "&offset=" + (page * LevelsToDL) + "&count=" + LevelsToDL +
                "&rnd=" + DateTime.Now.Ticks / 1024 % 4096);
            cancelGettingLevels = () =>
                {
                    request.Abort();
                    cancelGettingLevels = null;
                };
            request.BeginGetResponse((ar) =>
                {
                    try
                    {
                        using (WebResponse response = request.EndGetResponse(ar))
                        using (Stream stream = response.GetResponseStream())
                        {
                            // With DTD processing prohibited, a response containing a DTD throws
                            // and lands in the catch below.
                            XDocument levels = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }));
                            // The lists change on the game's thread, between the frames that read them.
                            Game1.Game.OnFrame += () =>
                            {
                                if (page == 0) ClearLevels();
                                ProcessData(levels.Root);
                                cancelGettingLevels = null;
                                if (onComplete != null) onComplete();
                            };
                        }
                    }
                    catch { cancelGettingLevels = null; }
                }, null);
        }
        public static void GetNextPage(Action onComplete)
        {
            // Uses the shorter paged list. With 20 newest and 25 popular, (20 + 19) / 20 - 1 = 0,
            // so page 1 is requested. Empty lists give -1, so page 0 is fetched again, reloading
            // authors and clearing the lists.
            int page = (Math.Min(NewestLevels.Count, PopularLevels.Count) + (LevelsToDL - 1)) / LevelsToDL - 1;
            BeginGettingData(page + 1, onComplete);
        }

        public static void UploadLevel(string data, string authorName, string levelName, Action<bool> onComplete)
        {
            UploadLevel(data, authorName, levelName, onComplete, -1);
        }
        /// <summary>
        /// Posts a form-encoded body in two asynchronous steps: write the UTF-8 body, then read the
        /// response. A non-negative oldId is sent as id. On success, page 0 is refreshed and
        /// onComplete(true) runs on the callback thread, not through OnFrame; a failure at either
        /// step reports false.
        /// </summary>
        public static void UploadLevel(string data, string authorName, string levelName, Action<bool> onComplete, int oldId)
        {
            string postData =
                "author=" + Uri.EscapeDataString(authorName) +
                "&device_id=" + DeviceId +
                "&name=" + Uri.EscapeDataString(levelName) +
                "&data=" + Uri.EscapeDataString(data);
            if (oldId >= 0) postData += "&id=" + oldId;
            WebRequest request = WebRequest.Create("http://levels.example/Apps/Portals2D/SubmitLevel.php?");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.BeginGetRequestStream((ar) =>
                {
                    try
                    {
                        using (Stream stream = request.EndGetRequestStream(ar))
                        {
                            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                            stream.Write(byteArray, 0, byteArray.Length);
                        }
                    }
                    catch (Exception)
                    {
                        if (onComplete != null) onComplete(false);
                        return;
                    }
                    request.BeginGetResponse((ar2) =>
                        {
                            try
                            {
                                using (WebResponse response = request.EndGetResponse(ar2))
                                using (Stream stream = response.GetResponseStream())
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                }
                                // The response body is opened and discarded; reaching here without
                                // an exception counts as success.
                                LevelDirectory.BeginGettingData(0, null);
                                if (onComplete != null) onComplete(true);
                            }
                            catch (Exception) { if (onComplete != null) onComplete(false); }
                        }, null);
                }, null);
        }

        /// <summary>
        /// The response is disposed and any error ignored.
        /// </summary>
        public static void RegisterLevelAttempt(LevelEntry level)
        {
            if (level == null) return;
            WebRequest request = WebRequest.Create("http://levels.example/Apps/Portals2D/RegisterPlay.php?id=" + level.Id);
            request.BeginGetResponse((ar) =>
                {
                    try { request.EndGetResponse(ar).Dispose(); } catch { }
                }, null);
        }

        public static void RegisterLevelComplete(LevelEntry level, float completeTime)
        {
            if (level == null) return;
            WebRequest request = WebRequest.Create("http://levels.example/Apps/Portals2D/RegisterPlay.php?id=" + level.Id
                + "&time=" + Math.Round(completeTime));
            request.BeginGetResponse((ar) =>
            {
                try { request.EndGetResponse(ar).Dispose(); }
                catch { }
            }, null);
        }

        /// <summary>
        /// On success, the level leaves MyLevels on the game thread before onDelete runs, and page
        /// 0 is fetched again. On failure nothing happens, and onDelete is not called.
        /// </summary>
        public static void DeleteLevel(LevelEntry level, Action onDelete)
        {
            if (level == null) return;
            WebRequest request = WebRequest.Create("http://levels.example/Apps/Portals2D/DeleteLevel.php?id=" + level.Id + "&dev_id=" + DeviceId);
            request.BeginGetResponse((ar) =>
                {
                    try
                    {
                        request.EndGetResponse(ar).Dispose();
                        Game1.Game.OnFrame += () =>
                        {
                            MyLevels.Remove(level);
                            if (onDelete != null) onDelete();
                        };
                        BeginGettingData(0, null);
                    }
                    catch { }
                }, null);
        }
    }
}
