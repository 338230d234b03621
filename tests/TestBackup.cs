/*
 * Test fixture that lays out a backup in a fresh temp folder: each file is registered in
 * Manifest.db and stored under its hashed ID, SQLite databases get chat tables, contacts and
 * sessions, and a setting archive gives the account's wxid, name and avatar. standard builds the
 * shared scenario for the end-to-end tests, run calls Main on it, and contactDir and messages read
 * back what was exported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using Claunia.PropertyList;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wxbackup.Tests
{
    // A backup folder as iTunes lays it out: Manifest.db lists each file, stored as <id[0,2]>/<id>.
    class TestBackup
    {
        public const string Account = "0123456789abcdef0123456789abcdef";
        public const string Second = "fedcba9876543210fedcba9876543210";
        public const string Group = "123@chatroom";
        public string dir = Path.Combine(Path.GetTempPath(), "wxbackup-" + Guid.NewGuid().ToString("N"));
        public string output;
        /// <summary>
        /// Path of the first account's MM.sqlite, kept so a test can add messages between runs.
        /// </summary>
        public string mm;

        public TestBackup()
        {
            output = Path.Combine(dir, "out");
            Directory.CreateDirectory(dir);
            exec(Path.Combine(dir, "Manifest.db"), "CREATE TABLE Files (fileID TEXT, domain TEXT, relativePath TEXT, flags INTEGER)");
        }

        public string addFile(string relativePath, byte[] data)
        {
            // The ID is the MD5 of the relative path plus eight zeros, and the file lies in a
            // folder named by the ID's first two characters.
            string fileID = ContentUtil.getMD5(relativePath) + "00000000";
            string path = Path.Combine(dir, fileID.Substring(0, 2), fileID);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // With null data only the folder and the Manifest.db row are created.
            if (data != null)
            {
                File.WriteAllBytes(path, data);
            }
            exec(Path.Combine(dir, "Manifest.db"), "INSERT INTO Files VALUES (@p0, 'AppDomain', @p1, 1)", fileID, relativePath);
            return path;
        }

        public string addDb(string relativePath, params string[] sqls)
        {
            // The database file is created by the first exec that opens it; with no statements it
            // stays absent.
            string path = addFile(relativePath, null);
            foreach (string sql in sqls)
            {
                exec(path, sql);
            }
            return path;
        }

        public static void exec(string db, string sql, params object[] values)
        {
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                var cmd = new SQLiteCommand(sql, conn);
                // Values bind by position to @p0, @p1 and so on, so the SQL must name its
                // parameters that way.
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }

        public static void addMessage(string db, string user, int localID, long svrID, int time, string text, int type, int des)
        {
            // One table per user, named Chat_ plus the MD5 of the user name; IF NOT EXISTS lets
            // repeated calls append rows.
            string table = "Chat_" + ContentUtil.getMD5(user);
            exec(db, "CREATE TABLE IF NOT EXISTS " + table + " (MesLocalID INTEGER, MesSvrID INTEGER, CreateTime INTEGER, Message TEXT, Status INTEGER, ImgStatus INTEGER, Type INTEGER, Des INTEGER)");
            exec(db, "INSERT INTO " + table + " VALUES (@p0, @p1, @p2, @p3, 2, 0, @p4, @p5)", localID, svrID, time, text, type, des);
        }

        public static byte[] record(string remark)
        {
            byte[] text = Encoding.UTF8.GetBytes(remark);
            // The UTF-8 text follows a 0x0A byte and a one-byte length and is followed by three
            // fixed bytes; "Alice" gives 0A 05, the five letters, then 12 01 78.
            return new byte[] { 0x0A, (byte)text.Length }.Concat(text).Concat(new byte[] { 0x12, 0x01, 0x78 }).ToArray();
        }

        public static string contactTable = "CREATE TABLE Friend (userName TEXT, dbContactRemark BLOB, dbContactHeadImage BLOB, type INTEGER)";

        public static void addContact(string db, string user, byte[] remark, string head)
        {
            exec(db, "INSERT INTO Friend VALUES (@p0, @p1, @p2, 1)", user, remark, Encoding.UTF8.GetBytes(head));
        }

        public string media(string user, string name)
        {
            // The media folder follows the extension: .aud goes under Audio, .mp4 under Video,
            // anything else under Img; media("alice", "2.pic") gives Documents/<Account>/Img/<MD5
            // of alice>/2.pic.
            string kind = name.EndsWith(".aud") ? "Audio" : name.EndsWith(".mp4") ? "Video" : "Img";
            return string.Format("Documents/{0}/{1}/{2}/{3}", Account, kind, ContentUtil.getMD5(user), name);
        }

        // Two accounts and the all-zero folder. The first has its setting archive, two contacts and a
        // group with text, image, voice and video messages over MM.sqlite and message_1.sqlite; the
        // second has only a message database.
        public static TestBackup standard()
        {
            var b = new TestBackup();
            // In $objects, index 2 holds the wxid and 3 the name, and the avatar URL follows the
            // fifty fillers at index 54.
            var objects = new NSArray(new NSString("$null"), new NSDictionary(), new NSString("wxid_me"), new NSString("Me"));
            for (int i = 0; i < 50; i++)
            {
                objects.Add(new NSString("filler" + i));
            }
            objects.Add(new NSString("http://head.example/mmhead/me/132"));
            var archive = new NSDictionary();
            archive.Add("$objects", objects);
            b.addFile("Documents/" + Account + "/mmsetting.archive", BinaryPropertyListWriter.WriteToArray(archive));
            b.addFile("Documents/00000000000000000000000000000000/mmsetting.archive", new byte[] { 1 });
            string contacts = b.addDb("Documents/" + Account + "/DB/WCDB_Contact.sqlite", contactTable);
            addContact(contacts, "alice", record("Alice"), "\x0A\x05http://head.example/alice\x1Azz");
            addContact(contacts, "bob", Encoding.UTF8.GetBytes("Bobby"), "http://head.example/bob");
            addContact(contacts, Group, record("Team"), "");
            // stranger has a session but neither a contact nor a chat table, so the export skips
            // it.
            b.addDb("Documents/" + Account + "/session/session.db", "CREATE TABLE SessionAbstract (usrName TEXT, CreateTime INTEGER)",
                "INSERT INTO SessionAbstract VALUES ('alice', 3), ('bob', 2), ('" + Group + "', 1), ('stranger', 0)");
            // alice's and bob's rows go to MM.sqlite and the group's to message_1.sqlite, so both
            // databases must be searched.
            string mm = b.mm = b.addDb("Documents/" + Account + "/DB/MM.sqlite");
            addMessage(mm, "alice", 1, 1001, 100, "hi\u2028there", ContentUtil.MediaDownloadTypeText, 0);
            addMessage(mm, "alice", 2, 1002, 101, "<img/>", ContentUtil.MediaDownloadTypeImage, 1);
            addMessage(mm, "alice", 3, 1003, 102, "<voicemsg voicelength=\"1000\"/>", ContentUtil.MediaDownloadTypeAudio, 1);
            addMessage(mm, "alice", 4, 1004, 103, "<video/>", ContentUtil.MediaDownloadTypeVideo, 0);
            addMessage(mm, "alice", 5, 1005, 104, "<img/>", ContentUtil.MediaDownloadTypeImage, 1);
            addMessage(mm, "bob", 1, 2001, 200, "hello bob", ContentUtil.MediaDownloadTypeText, 1);
            string message1 = b.addDb("Documents/" + Account + "/DB/message_1.sqlite");
            addMessage(message1, Group, 1, 3001, 300, "wxid_x:\nhi all", ContentUtil.MediaDownloadTypeText, 1);
            addMessage(message1, Group, 2, 3002, 301, "<sv/>", ContentUtil.MediaDownloadTypeShortVideo, 1);
            // Media files are named by local ID: alice's image and thumbnail belong to row 2, the
            // voice clip to row 3 and the video to row 4, while row 5's image has no file.
            b.addFile(b.media("alice", "2.pic"), Encoding.ASCII.GetBytes("IMAGE"));
            b.addFile(b.media("alice", "2.pic_thum"), Encoding.ASCII.GetBytes("THUMB"));
            b.addFile(b.media("alice", "3.aud"), File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice-1s.aud")));
            b.addFile(b.media("alice", "4.mp4"), Encoding.ASCII.GetBytes("VIDEO"));
            b.addFile(b.media(Group, "2.mp4"), Encoding.ASCII.GetBytes("SHORT"));
            // The second account's MM.sqlite is only registered, never opened, so no database file
            // is written.
            b.addDb("Documents/" + Second + "/DB/MM.sqlite");
            return b;
        }

        // Runs the program's start from its output folder, where silk2mp3 lies, as the README does.
        public int run()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return Program.Main(new string[] { dir, output });
        }

        public string contactDir(string folder)
        {
            // Conversation folders are named "<remark>_<user>" under the account folder.
            return Path.Combine(output, Account, folder);
        }

        public JArray messages(string folder)
        {
            string js = File.ReadAllText(Path.Combine(contactDir(folder), "data.js"));
            Assert.StartsWith("var data = ", js);
            // The "var data = " prefix is removed so the rest parses as JSON; the assertion before
            // fails first if the file lacks it.
            return JObject.Parse(js.Substring("var data = ".Length))["message"] as JArray;
        }
    }
}
