/*
 * Reads a backup folder's Manifest.db and the SQLite, plist and JSON files it indexes to find
 * accounts, contacts, sessions and messages. It turns message rows into dictionaries and copies or
 * converts their media into an output folder. All methods share static state filled by the
 * setters: targetDir resolves backup file IDs, and the current account, contact, output folder,
 * message database and path-to-ID map are kept for later calls. A caller lists accounts and files,
 * then sets the account, files, contacts, contact, output folder and database. After that it
 * passes rows from getMessages to parseMessage, and getTempFiles lists the intermediate audio
 * files left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using PListNet;
using PListNet.Nodes;
using System.Security.Cryptography;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace wxbackup
{
    /// <summary>
    /// Holds no instance state; every member is static, so only one account, contact and output
    /// folder can be active at a time.
    /// </summary>
    class ContentUtil
    {
        /// <summary>
        /// Paths of intermediate PCM files made by getAudio; cleared by getAllFiles and read
        /// through getTempFiles.
        /// </summary>
        private static List<string> tempFiles = new List<string>();

        /// <summary>
        /// Values of the Type column that parseMessage branches on; other types, including name
        /// cards and URLs, keep their raw message text as content.
        /// </summary>
        public const int MediaDownloadTypeText = 1;
        public const int MediaDownloadTypeImage = 3;
        public const int MediaDownloadTypeAudio = 34;
        public const int MediaDownloadTypeNameCard = 42;
        public const int MediaDownloadTypeVideo = 43;
        public const int MediaDownloadTypeURL = 49;
        public const int MediaDownloadTypeShortVideo = 62;

        /// <summary>
        /// Groups the manifest's known database and settings files by account folder and returns
        /// one dictionary per account. Each dictionary holds "account", optional "contact",
        /// "setting" and "session" file IDs, and a "message" map from file name to file ID. It also
        /// carries the wxid, name and head fields from parseAccountSetting. That call reads through
        /// targetDir, so setTargetDir must run first.
        /// </summary>
        public static List<Dictionary<string, object>> getAllAccount(string path)
        {
            Dictionary<string, Dictionary<string, object>> accounts = new Dictionary<string, Dictionary<string, object>>();
            string dbfile = Path.Combine(path, "Manifest.db");

            SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbfile);
            conn.Open();

            // LIKE with a leading % matches each name at any depth, so the segment checks below
            // decide which account a row belongs to.
            var sql = "SELECT fileID, relativePath FROM Files WHERE relativePath LIKE '%/WCDB_Contact.sqlite' OR relativePath LIKE '%/MM.sqlite' OR relativePath LIKE '%/message_%.sqlite' OR relativePath LIKE '%/mmsetting.archive' OR relativePath LIKE '%/session/session.db'";
            var cmd = new SQLiteCommand(sql, conn);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string fileID = reader["fileID"].ToString();
                string relativePath = reader["relativePath"].ToString();
                if (relativePath.Length > "Documents".Length)
                {
                    string[] segments = relativePath.Split('/');
                    // Only paths shaped like "Documents/<account>/..." with at least three
                    // segments count, and one fixed folder name is skipped. For example,
                    // "Documents/abc/DB/MM.sqlite" files under account "abc".
                    if (segments.Length > 2 && segments[0] == "Documents" && segments[1] != "00000000000000000000000000000000")
                    {
                        string account = segments[1];
                        Dictionary<string, object> account_dict = null;
                        if (!accounts.ContainsKey(account))
                        {
                            account_dict = new Dictionary<string, object>();
                            account_dict["account"] = account;
                            accounts[account] = account_dict;
                        }
                        else
                        {
                            account_dict = accounts[account];
                        }
                        Dictionary<string, string> msg_dict = null;
                        // The message map is created lazily and stored back only when a message
                        // file is added, so accounts without one have no "message" key.
                        if (!account_dict.ContainsKey("message"))
                        {
                            msg_dict = new Dictionary<string, string>();
                        }
                        else
                        {
                            msg_dict = account_dict["message"] as Dictionary<string, string>;
                        }
                        if (segments[segments.Length - 1] == "WCDB_Contact.sqlite")
                        {
                            account_dict["contact"] = fileID;
                        }
                        else if (segments[segments.Length - 1].Contains("message_"))
                        {
                            string filename = Path.GetFileName(relativePath);
                            msg_dict[filename] = fileID;
                            account_dict["message"] = msg_dict;
                        }
                        else if (segments[segments.Length - 1] == "MM.sqlite")
                        {
                            string filename = Path.GetFileName(relativePath);
                            msg_dict[filename] = fileID;
                            account_dict["message"] = msg_dict;
                        }
                        else if (segments[segments.Length - 1] == "mmsetting.archive")
                        {
                            account_dict["setting"] = fileID;
                        }
                        else if (segments[segments.Length - 1] == "session.db")
                        {
                            account_dict["session"] = fileID;
                        }
                    }
                }
            }
            reader.Close();
            conn.Close();
            // Runs after the reader is closed. An account with no settings file passes "", which
            // parseAccountSetting turns into empty fields.
            foreach (var ac in accounts)
            {
                var acdict = ac.Value;
                string setting = "";
                if (acdict.ContainsKey("setting"))
                {
                    setting = acdict["setting"] as string;
                }
                // Keys from the settings (wxid, name, head) are written over the account
                // dictionary, so a same-named key would be replaced.
                foreach (var pair in parseAccountSetting(setting))
                {
                    acdict[pair.Key] = pair.Value;
                }
            }
            return accounts.Values.ToList();
        }

        /// <summary>
        /// Reads the keyed-archive plist for an account and picks values by position in its
        /// "$objects" array. Index 2 is taken as wxid and index 3 as name when there are more than
        /// three entries. The string fields wxid, name and head are always returned, empty when
        /// absent or when the file is missing.
        /// </summary>
        static Dictionary<string, object> parseAccountSetting(string file)
        {
            Dictionary<string, object> info = new Dictionary<string, object>();
            // An empty ID gives an empty path, which File.Exists rejects, so getFilePath is not
            // called with fewer than two characters.
            string filePath = file.Length == 0 ? "" : getFilePath(targetDir, file);
            if (File.Exists(filePath))
            {
                PList p;
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    p = PList.Load(fs);
                }
                DictionaryNode node = p as DictionaryNode;
                ArrayNode objs = node["$objects"] as ArrayNode;
                if (objs.Count > 3)
                {
                    info["wxid"] = (objs[2] as StringNode).Value;
                    info["name"] = (objs[3] as StringNode).Value;
                }
                if (objs.Count > 50)
                {
                    for (int l = 0; l < objs.Count; l++)
                    {
                        if (objs[l] is StringNode)
                        {
                            string s = (objs[l] as StringNode).Value;
                            if (s.IndexOf("http://") > -1 && s.IndexOf("mmhead") > -1 && s.IndexOf("/132") > -1)
                            {
                                info["head"] = s;
                            }
                        }
                    }
                    if (!info.ContainsKey("head"))
                    {
                        info["head"] = "";
                    }
                }
            }
            if (!info.ContainsKey("wxid"))
            {
                info["wxid"] = "";
            }
            if (!info.ContainsKey("name"))
            {
                info["name"] = "";
            }
            if (!info.ContainsKey("head"))
            {
                info["head"] = "";
            }
            return info;
        }

        /// <summary>
        /// Reads every row of the Friend table at the given database path. It returns dictionaries
        /// with userName, a cleaned remark, a cleaned head-image URL and the type as a decimal
        /// string; setContacts later indexes these by userName.
        /// </summary>
        public static List<Dictionary<string, object>> getAllContact(string path)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

            SQLiteConnection conn = new SQLiteConnection("Data Source=" + path);
            conn.Open();
            var sql = "SELECT userName, dbContactRemark, dbContactHeadImage, type FROM Friend";
            var cmd = new SQLiteCommand(sql, conn);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string userName = reader["userName"].ToString();
                byte[] bs = reader["dbContactRemark"] as byte[];
                // A NULL dbContactRemark or dbContactHeadImage is read as an empty string.
                string dbContactRemark = Encoding.UTF8.GetString(bs ?? new byte[0]);
                char[] cArray = dbContactRemark.ToCharArray();
                // When the decoded remark starts with a newline followed by a character no higher
                // than '0', it is treated as a framed value. The text is taken from index 2 up to
                // the first character in the range '\x0012' to '\x0016'. For example
                // "\n\x0005Bob\x0012x" becomes "Bob".
                if (cArray.Length > 2 && cArray[0] == '\n' && cArray[1] >= '\x0000' && cArray[1] <= '0')
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    for (int j = 2; j < cArray.Length; j++)
                    {
                        if (cArray[j] >= '\x0012' && cArray[j] <= '\x0016')
                        {
                            break;
                        }
                        stringBuilder.Append(cArray[j]);
                    }
                    dbContactRemark = stringBuilder.ToString();
                }
                byte[] bs2 = reader["dbContactHeadImage"] as byte[];
                string dbContactHeadImage = Encoding.UTF8.GetString(bs2 ?? new byte[0]);
                // Cuts the head-image text from the first "http" onward, then drops everything
                // from the first '\x001A'. This happens only when "http" sits past index 0, so a
                // value that already starts with "http" is kept whole.
                if (dbContactHeadImage.IndexOf("http") > 0)
                {
                    dbContactHeadImage = dbContactHeadImage.Substring(dbContactHeadImage.IndexOf("http"));
                    if (dbContactHeadImage.IndexOf('\x001A') > 0)
                    {
                        dbContactHeadImage = dbContactHeadImage.Substring(0, dbContactHeadImage.IndexOf('\x001A'));
                    }
                }
                // GetInt32 on column 3 throws if type is NULL in a row.
                int type = reader.GetInt32(3);
                Dictionary<string, object> user = new Dictionary<string, object>();
                user["dbContactRemark"] = dbContactRemark;
                user["userName"] = userName;
                user["dbContactHeadImage"] = dbContactHeadImage;
                user["type"] = "" + type;
                results.Add(user);
            }
            reader.Close();
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns the user names of all sessions, newest CreateTime first; these are the names
        /// getAllSessionCount and getDBTableName hash into table names.
        /// </summary>
        public static List<string> getAllSession(string path)
        {
            List<string> results = new List<string>();
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + path);
            conn.Open();
            string sql = "SELECT usrName FROM SessionAbstract ORDER BY CreateTime DESC";
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string username = reader["usrName"].ToString();
                results.Add(username);
            }
            reader.Close();
            conn.Close();

            return results;
        }

        /// <summary>
        /// For each message database in files, counts the rows of each session's chat table, then
        /// keeps per user the database holding the most rows. The result maps user name to a
        /// dictionary with "count" and the full "file" path; users with no table in any database
        /// are absent.
        /// </summary>
        public static Dictionary<string, object> getAllSessionCount(List<string> sessions, string path, Dictionary<string, string> files)
        {
            Dictionary<string, object> results = new Dictionary<string, object>();
            var filearr = files.Keys.ToArray();
            // Files are opened in key order, one connection per file, and each session is queried
            // against every file.
            for (var i = 0; i < files.Count; i++)
            {
                var key = filearr[i];
                string value = files[key];
                string dbfile = getFilePath(path, value);
                SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbfile);
                conn.Open();

                for (int j = 0; j < sessions.Count; j++)
                {
                    string user = sessions[j];
                    string tablename = getDBTableName(user);
                    var sql = "SELECT COUNT(MesLocalID) FROM " + tablename;
                    var cmd = new SQLiteCommand(sql, conn);
                    SQLiteDataReader reader = null;

                    int count = 0;
                    try
                    {
                        // A database that lacks the user's table makes ExecuteReader throw; the
                        // error is printed and the loop goes on to the next session.
                        reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            count = reader.GetInt32(0);
                            Dictionary<string, object> item = new Dictionary<string, object>();
                            item["count"] = count;
                            item["file"] = dbfile;
                            // Where several databases hold the user's table, the one with the most
                            // rows is kept; on a tie the earlier file in key order stays.
                            if (!results.ContainsKey(user) || count > (int)(results[user] as Dictionary<string, object>)["count"])
                            {
                                results[user] = item;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                    finally
                    {
                        // Printed for every session and file, whether the count succeeded or not.
                        Console.WriteLine(user + " / " + tablename);
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }
                }
                conn.Close();
            }
            return results;
        }

        /// <summary>
        /// Reads a user's chat table from the database set by setDbFile, keeping rows with
        /// CreateTime in (start, end]. A non-positive end leaves the upper bound open. For example
        /// start=100, end=200 returns times 101 through 200, and end=0 returns everything after
        /// 100.
        /// </summary>
        public static List<Dictionary<string, object>> getMessages(string user, int start, int end)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

            string tablename = getDBTableName(user);

            SQLiteConnection conn = new SQLiteConnection("Data Source=" + msgDBFile);
            conn.Open();
            string sql = "";
            if (end > 0)
            {
                // start and end are ints, and the table name is the hashed form from
                // getDBTableName, so the formatted SQL only holds digits and hex.
                sql = string.Format("SELECT MesLocalID, MesSvrID, CreateTime, Message, Status, ImgStatus, Type, Des FROM {0} WHERE CreateTime>{1} AND CreateTime<={2}", tablename, start, end);
            }
            else
            {
                sql = string.Format("SELECT MesLocalID, MesSvrID, CreateTime, Message, Status, ImgStatus, Type, Des FROM {0} WHERE CreateTime>{1}", tablename, start);
            }
            var cmd = new SQLiteCommand(sql, conn);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int idx1 = 0;

                // Columns are read by position in SELECT order; a NULL in any of them makes its
                // Get call throw.
                int MesLocalID = reader.GetInt32(idx1++);
                long MesSvrID = reader.GetInt64(idx1++);
                int CreateTime = reader.GetInt32(idx1++);
                string Message = reader.GetString(idx1++);
                int Status = reader.GetInt32(idx1++);
                int ImgStatus = reader.GetInt32(idx1++);
                int MessageType = reader.GetInt32(idx1++);
                int Des = reader.GetInt32(idx1++);

                Dictionary<string, object> data = new Dictionary<string, object>();

                data["MesLocalID"] = MesLocalID;
                data["MesSvrID"] = MesSvrID;
                data["CreateTime"] = CreateTime;
                data["Message"] = Message;
                data["Status"] = Status;
                data["Des"] = Des;
                data["ImgStatus"] = ImgStatus;
                data["Type"] = MessageType;
                results.Add(data);
            }
            reader.Close();
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns every manifest entry with flags = 1 whose relative path contains filter, mapped
        /// from relative path to file ID; a repeated path would make Add throw. It also clears
        /// tempFiles, so temp paths from earlier conversions are forgotten once this runs.
        /// </summary>
        public static Dictionary<string, string> getAllFiles(string path, string filter)
        {
            tempFiles.Clear();
            Dictionary<string, string> results = new Dictionary<string, string>();

            string dbfile = Path.Combine(path, "Manifest.db");

            SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbfile);
            conn.Open();
            string sql = "SELECT fileID, relativePath FROM Files WHERE flags = 1 AND relativePath LIKE @filter";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@filter", "%" + filter + "%");
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string fileID = reader["fileID"].ToString();
                string relativePath = reader["relativePath"].ToString();
                results.Add(relativePath, fileID);
            }
            reader.Close();
            conn.Close();
            return results;
        }

        /// <summary>
        /// Reads a script file of the form "var data = {json}" and returns m_uiCreateTime of the
        /// last element in its "message" array. It returns 0 when the file is missing, is no longer
        /// than the prefix or has no messages.
        /// </summary>
        public static int getLastMessageTime(string jsPath)
        {
            int results = 0;
            if (File.Exists(jsPath))
            {
                string data = File.ReadAllText(jsPath);
                if (data.Length > "var data = ".Length)
                {
                    // The prefix is stripped by length without checking its text, so the file must
                    // start with it exactly for the JSON to parse.
                    data = data.Substring("var data = ".Length);

                    Dictionary<string, object> list = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                    JArray msgs = list["message"] as JArray;
                    if (msgs.Count > 0)
                    {
                        results = (int)(msgs[msgs.Count - 1] as JObject)["m_uiCreateTime"];
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Reads the same "var data = {json}" file as getLastMessageTime and returns each element
        /// of "message" as a dictionary, in file order; a missing or too-short file gives an empty
        /// list.
        /// </summary>
        public static List<Dictionary<string, object>> getLastMessages(string jsPath)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

            if (File.Exists(jsPath))
            {
                string data = File.ReadAllText(jsPath);
                if (data.Length > "var data = ".Length)
                {
                    data = data.Substring("var data = ".Length);

                    Dictionary<string, object> list = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                    JArray msgs = list["message"] as JArray;
                    for (var i = 0; i < msgs.Count; i++)
                    {
                        // Each JObject is serialized and parsed again so the result is a plain
                        // Dictionary<string, object> rather than a JSON token; nested values stay
                        // as JSON tokens.
                        string jsonstr = JsonConvert.SerializeObject(msgs[i] as JObject);
                        var msg = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonstr);
                        results.Add(msg);
                    }
                }
            }

            return results;
        }

        public static Dictionary<string, object> parseMessage(Dictionary<string, object> msg, string user)
        {
            int msgID = (Int32)msg["MesLocalID"];
            long remoteID = (Int64)msg["MesSvrID"];
            int createTime = (Int32)msg["CreateTime"];
            int type = (Int32)msg["Type"];
            string Message = msg["Message"] as string;
            string from = "";
            string to = "";
            string group = "";
            int Des = (Int32)msg["Des"];
            bool isGroup = false;
            // A user name with "@chatroom" after its first character marks a group chat.
            if (user.IndexOf("@chatroom") > 0)
            {
                isGroup = true;
            }
            if (Des == 0)
            {
                from = accountID;
                to = user;
            }
            else
            {
                //receive
                //if group message
                if (isGroup)
                {
                    // In a received group message, the first line names the sender. That line,
                    // minus the character just before the newline, goes to m_nsRealChatUsr, and
                    // the rest becomes the content. For example "abc:\nhi" gives "abc" and "hi",
                    // but a newline at index 0 leaves both untouched.
                    int idx = Message.IndexOf("\n");
                    if (idx > 0)
                    {
                        group = Message.Substring(0, idx - 1);
                        Message = Message.Substring(idx + 1);
                    }
                }
                from = user;
                to = accountID;
            }

            Dictionary<string, object> msgInfo = new Dictionary<string, object>();
            msgInfo["m_uiMesLocalID"] = msgID;
            msgInfo["m_uiMesSvrID"] = remoteID;
            msgInfo["m_uiCreateTime"] = createTime;
            msgInfo["m_uiMessageType"] = type;
            msgInfo["m_nsFromUsr"] = from;
            msgInfo["m_nsToUsr"] = to;
            msgInfo["m_nsRealChatUsr"] = group;
            msgInfo["m_nsContent"] = Message;
            //handle content
            if (type == MediaDownloadTypeText)
            {
                bool modifyContent = false;
                // U+2028 and U+2029 are line and paragraph separators; here they become plain
                // spaces, and the content is written back only if one was found.
                if (Message.IndexOf("\u2028") > -1)
                {
                    Message = Message.Replace("\u2028", " ");
                    modifyContent = true;
                }
                if (Message.IndexOf("\u2029") > -1)
                {
                    Message = Message.Replace("\u2029", " ");
                    modifyContent = true;
                }
                if (modifyContent)
                {
                    msgInfo["m_nsContent"] = Message;
                }
            }
            else if (type == MediaDownloadTypeImage)
            {
                msgInfo["m_nsContent"] = getImage(user, msgID, remoteID);
                msgInfo["m_nsThumbnail"] = getThumbImage(user, msgID, remoteID);
            }
            else if (type == MediaDownloadTypeAudio)
            {
                // Reads the voicelength attribute as milliseconds and rounds up to whole seconds,
                // so 1500 becomes (1500+999)/1000 = 2 and 1000 stays 1. If the attribute is
                // missing or zero, the value is 1, and a non-numeric value makes int.Parse throw.
                int voicetime = 1;
                var voicestr = "voicelength=\"";
                var idx = Message.IndexOf(voicestr);
                if (idx > -1)
                {
                    var substr = Message.Substring(idx + voicestr.Length);
                    var idxquot = substr.IndexOf("\"");
                    if (idxquot > -1)
                    {
                        var num = int.Parse(substr.Substring(0, idxquot));
                        if (num > 0)
                        {
                            voicetime = (num + 999) / 1000;
                        }
                    }
                }
                msgInfo["m_uiVoiceTime"] = voicetime;
                msgInfo["m_nsContent"] = getAudio(user, msgID, remoteID);
            }
            else if (type == MediaDownloadTypeVideo)
            {
                msgInfo["m_nsContent"] = getVideo(user, msgID, remoteID);
            }
            else if (type == MediaDownloadTypeShortVideo)
            {
                msgInfo["m_nsContent"] = getShortVideo(user, msgID, remoteID);
            }

            return msgInfo;
        }

        /// <summary>
        /// Looks up the image by its backup path,
        /// "Documents/&lt;accountDir&gt;/Img/&lt;md5(user)&gt;/&lt;localID&gt;.pic", copies it to
        /// "image\&lt;remoteID&gt;.jpg" under dstDir and returns that relative path. The path is
        /// returned even when the source is not in accountFiles and nothing was copied.
        /// </summary>
        private static string getImage(string user, int localID, long remoteID)
        {
            string imagepath = string.Format("Documents/{0}/Img/{1}/{2}.pic", accountDir, getMD5(user), localID);
            string newfile = string.Format(@"image\{0:D}.jpg", remoteID);
            if (accountFiles.ContainsKey(imagepath))
            {
                string fileID = accountFiles[imagepath];
                string oldfile = getFilePath(targetDir, fileID);
                string dstfile = Path.Combine(dstDir, newfile);
                FileUtil.copyFile(oldfile, dstfile);
            }
            return newfile;
        }

        /// <summary>
        /// Same lookup and copy as getImage, for the ".pic_thum" file, written as
        /// "&lt;remoteID&gt;_thum.jpg".
        /// </summary>
        private static string getThumbImage(string user, int localID, long remoteID)
        {
            string imagepath = string.Format("Documents/{0}/Img/{1}/{2}.pic_thum", accountDir, getMD5(user), localID);
            string newfile = string.Format(@"image\{0:D}_thum.jpg", remoteID);
            if (accountFiles.ContainsKey(imagepath))
            {
                string fileID = accountFiles[imagepath];
                string oldfile = getFilePath(targetDir, fileID);
                string dstfile = Path.Combine(dstDir, newfile);
                FileUtil.copyFile(oldfile, dstfile);
            }
            return newfile;
        }

        /// <summary>
        /// Converts the voice file in two external steps. The decoder in "silk2mp3" writes
        /// "&lt;dst&gt;.pcm", then ffmpeg reads it as raw signed 16-bit little-endian mono at 24000
        /// Hz and writes "&lt;dst&gt;.mp3". If no PCM file appears, ffmpeg instead gets the
        /// original file and detects its format itself. Both processes are waited on, so the MP3
        /// exists before the method returns. The returned ".mp3" path is given whether or not the
        /// source was found.
        /// </summary>
        private static string getAudio(string user, int localID, long remoteID)
        {
            string audiopath = string.Format("Documents/{0}/Audio/{1}/{2}.aud", accountDir, getMD5(user), localID);
            string newfile = string.Format(@"audio\{0:D}", remoteID);
            if (accountFiles.ContainsKey(audiopath))
            {
                string fileID = accountFiles[audiopath];
                string oldfile = getFilePath(targetDir, fileID);
                string dstfile = Path.Combine(dstDir, newfile);
                // Creates the audio folder first because the decoder writes its output beside
                // dstfile.
                FileUtil.prepareDir(dstfile);
                var pcmfile = string.Format("{0}.pcm", dstfile);
                var mp3file = string.Format("{0}.mp3", dstfile);
                var exepath = Path.Combine(Environment.CurrentDirectory, "silk2mp3\\silk_v3_decoder.exe");
                string argumentsinfo = string.Format("\"{0}\" \"{1}\"", oldfile, pcmfile);
                var info = new ProcessStartInfo() { FileName = exepath, Arguments = argumentsinfo, CreateNoWindow = true, UseShellExecute = false};
                Process process = new Process() { StartInfo = info };
                process.Start();
                process.WaitForExit();
                process.Close();
                bool usefile = false;
                if (!File.Exists(pcmfile))
                {
                    usefile = true;
                    pcmfile = oldfile;
                }
                else
                {
                    // The PCM file is only an intermediate step; it is recorded so the caller can
                    // delete it through getTempFiles.
                    tempFiles.Add(pcmfile);
                }
                var ffexepath = Path.Combine(Environment.CurrentDirectory, "silk2mp3\\ffmpeg.exe");
                string ffargumentsinfo = string.Format("-y -f s16le -ar 24000 -ac 1 -i \"{0}\" \"{1}\"", pcmfile, mp3file);
                if (usefile)
                {
                    ffargumentsinfo = string.Format("-i \"{0}\" \"{1}\"", pcmfile, mp3file);
                }
                var ffinfo = new ProcessStartInfo() { FileName = ffexepath, Arguments = ffargumentsinfo, CreateNoWindow = true, UseShellExecute = false };
                Process ffprocess = new Process() { StartInfo = ffinfo };
                ffprocess.Start();
                ffprocess.WaitForExit();
                ffprocess.Close();
            }
            return string.Format("{0}.mp3", newfile);
        }

        /// <summary>
        /// Returns a copy of the paths, so later conversions don't change an array already handed
        /// out.
        /// </summary>
        public static string[] getTempFiles()
        {
            return tempFiles.ToArray();
        }

        /// <summary>
        /// Copies "Documents/&lt;accountDir&gt;/Video/&lt;md5(user)&gt;/&lt;localID&gt;.mp4" to
        /// "video\&lt;remoteID&gt;.mp4" and returns that relative path even if no copy was made.
        /// </summary>
        private static string getVideo(string user, int localID, long remoteID)
        {
            string videopath = string.Format("Documents/{0}/Video/{1}/{2}.mp4", accountDir, getMD5(user), localID);
            string newfile = string.Format(@"video\{0:D}.mp4", remoteID);
            if (accountFiles.ContainsKey(videopath))
            {
                string fileID = accountFiles[videopath];
                string oldfile = getFilePath(targetDir, fileID);
                string dstfile = Path.Combine(dstDir, newfile);
                FileUtil.copyFile(oldfile, dstfile);
            }
            return newfile;
        }

        /// <summary>
        /// Uses the same source and target paths as getVideo, so a short video and a video with
        /// equal IDs resolve to the same file.
        /// </summary>
        private static string getShortVideo(string user, int localID, long remoteID)
        {
            string videopath = string.Format("Documents/{0}/Video/{1}/{2}.mp4", accountDir, getMD5(user), localID);
            string newfile = string.Format(@"video\{0:D}.mp4", remoteID);
            if (accountFiles.ContainsKey(videopath))
            {
                string fileID = accountFiles[videopath];
                string oldfile = getFilePath(targetDir, fileID);
                string dstfile = Path.Combine(dstDir, newfile);
                FileUtil.copyFile(oldfile, dstfile);
            }
            return newfile;
        }

        /// <summary>
        /// Backup files are stored in a subfolder named after the first two characters of their ID,
        /// so "ab12cd" in dir resolves to dir\ab\ab12cd. The file ID must have at least two
        /// characters or Substring throws.
        /// </summary>
        public static string getFilePath(string dir, string file)
        {
            return Path.Combine(dir, file.Substring(0, 2), file);
        }

        /// <summary>
        /// Root of the backup, used by every lookup that turns a file ID into a path; set before
        /// getAllAccount and parseMessage.
        /// </summary>
        private static string targetDir = "";
        public static void setTargetDir(string dir)
        {
            targetDir = dir;
        }
        private static string accountDir = "";
        private static string accountName = "";
        private static string accountID = "";
        private static string accountHead = "";
        public static string getAccountDir()
        {
            return accountDir;
        }
        public static string getAccountID()
        {
            return accountID;
        }
        public static string getAccountName()
        {
            return accountName;
        }
        public static string getAccountHead()
        {
            return accountHead;
        }
        /// <summary>
        /// Takes a dictionary from getAllAccount. Name and wxid are reset to "" when absent, but
        /// head keeps its previous value when the key is missing.
        /// </summary>
        public static void setAccount(Dictionary<string, object> user)
        {
            accountDir = user["account"] as string;
            if (user.ContainsKey("name"))
            {
                accountName = user["name"] as string;
            }
            else
            {
                accountName = "";
            }
            if (user.ContainsKey("wxid"))
            {
                accountID = user["wxid"] as string;
            }
            else
            {
                accountID = "";
            }
            if (user.ContainsKey("head"))
            {
                accountHead = user["head"] as string;
            }
        }

        private static Dictionary<string, Dictionary<string, object>> contacts = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Indexes contacts by userName, with a later duplicate replacing an earlier one;
        /// setContact looks up names here.
        /// </summary>
        public static void setContacts(List<Dictionary<string, object>> users)
        {
            contacts.Clear();
            for (int i = 0; i < users.Count; i++)
            {
                Dictionary<string, object> ditem = users[i];
                contacts[ditem["userName"] as string] = ditem;
            }
        }
        public static Dictionary<string, Dictionary<string, object>> getContacts()
        {
            return contacts;
        }
        private static string contact = "";
        private static string contactName = "";
        /// <summary>
        /// The user must already be in contacts, or the indexer throws; its remark is stored for
        /// setDstDir.
        /// </summary>
        public static void setContact(string user)
        {
            contact = user;
            contactName = contacts[user]["dbContactRemark"] as string;
        }
        private static string srcDir = "";
        public static void setSrcDir(string dir)
        {
            srcDir = dir;
        }
        private static string dstDir = "";
        /// <summary>
        /// Must be called after setContact, since the folder name is built from contactName and
        /// contact.
        /// </summary>
        public static void setDstDir(string dir)
        {
            // The output folder is named "<remark>_<user>". If the remark contains characters that
            // are invalid in a file name, the folder falls back to "_<user>".
            string name = contactName + "_" + contact;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
            {
                name = "_" + contact;
            }
            // If Path.Combine still throws on the name, the folder falls back to "_<user>" as
            // well.
            try
            {
                dstDir = Path.Combine(dir, name);
            }
            catch
            {
                dstDir = Path.Combine(dir, "_" + contact);
            }
        }
        public static string getDstDir()
        {
            return dstDir;
        }
        /// <summary>
        /// Database read by getMessages; it is normally one of the "file" paths returned by
        /// getAllSessionCount.
        /// </summary>
        private static string msgDBFile = "";
        public static void setDbFile(string file)
        {
            msgDBFile = file;
        }
        /// <summary>
        /// A chat table is named "Chat_" followed by the 32 lowercase hex digits of the user name's
        /// MD5.
        /// </summary>
        private static string getDBTableName(string user)
        {
            return "Chat_" + getMD5(user).ToLower();
        }
        /// <summary>
        /// Maps backup relative paths to file IDs for the current account; the media getters look
        /// up paths here.
        /// </summary>
        public static Dictionary<string, string> accountFiles = new Dictionary<string, string>();
        /// <summary>
        /// Copies entries into the existing dictionary instead of keeping the argument, so later
        /// changes to the caller's dictionary are not seen here.
        /// </summary>
        public static void setAccountFiles(Dictionary<string, string> files)
        {
            accountFiles.Clear();
            var filearr = files.Keys.ToArray();
            for (var i = 0; i < filearr.Length; i++)
            {
                var key = filearr[i];
                accountFiles[key] = files[key];
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 32 lowercase hex digits with no separators; it is
        /// used for both table names and media folder names.
        /// </summary>
        public static string getMD5(string str)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", "").ToLower();
        }
    }
}
