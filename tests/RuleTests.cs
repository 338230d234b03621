/*
 * Unit tests of ContentUtil's individual rules on small hand-built databases and rows: how contact
 * remarks and avatar URLs are cut out, which database a chat's count comes from, the time window
 * of a message query, how a row becomes a message with direction, group sender and cleaned text,
 * and how voice lengths round.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace wxbackup.Tests
{
    public class RuleTests
    {
        [Fact]
        public void contactRemarkAndAvatarAreCutFromTheirRecords()
        {
            var b = new TestBackup();
            string db = Path.Combine(b.dir, "contact.sqlite");
            TestBackup.exec(db, TestBackup.contactTable);
            // With the two leading bytes, only the URL up to \x1A is kept; Bobby's avatar, which
            // lacks them, is kept whole including "\x1Arest".
            TestBackup.addContact(db, "a", TestBackup.record("Alice"), "\x0A\x05http://head.example/a\x1Arest");
            // Bobby's remark is raw UTF-8 rather than a record, and still reads back as "Bobby".
            TestBackup.addContact(db, "b", Encoding.UTF8.GetBytes("Bobby"), "http://head.example/b\x1Arest");
            TestBackup.addContact(db, "c", TestBackup.record("A/B"), "");

            var contacts = ContentUtil.getAllContact(db);
            Assert.Equal("Alice", contacts[0]["dbContactRemark"]);
            Assert.Equal("http://head.example/a", contacts[0]["dbContactHeadImage"]);
            Assert.Equal("Bobby", contacts[1]["dbContactRemark"]);
            Assert.Equal("http://head.example/b\x1Arest", contacts[1]["dbContactHeadImage"]);
            ContentUtil.setContacts(contacts);
            ContentUtil.setContact("a");
            ContentUtil.setDstDir("out");
            // The destination is the given folder plus "<remark>_<user>", here out/Alice_a.
            Assert.Equal(Path.Combine("out", "Alice_a"), ContentUtil.getDstDir());
            // A remark that cannot be a folder name falls back to "_<user>".
            ContentUtil.setContact("c");
            ContentUtil.setDstDir("out");
            Assert.Equal(Path.Combine("out", "_c"), ContentUtil.getDstDir());
        }

        [Fact]
        public void sessionCountsComeFromTheDatabaseHoldingTheTable()
        {
            var b = new TestBackup();
            string mm = b.addDb("Documents/x/DB/MM.sqlite");
            string message1 = b.addDb("Documents/x/DB/message_1.sqlite");
            TestBackup.addMessage(mm, "alice", 1, 1, 100, "a", ContentUtil.MediaDownloadTypeText, 0);
            TestBackup.addMessage(mm, "alice", 2, 2, 101, "b", ContentUtil.MediaDownloadTypeText, 0);
            TestBackup.addMessage(message1, "bob", 1, 3, 100, "c", ContentUtil.MediaDownloadTypeText, 0);
            // alice also has a one-row table in message_1.sqlite; the expected count of 2 and the
            // MM.sqlite file show that this stray table is not the one used.
            TestBackup.addMessage(message1, "alice", 9, 9, 90, "stray", ContentUtil.MediaDownloadTypeText, 0);
            var files = new Dictionary<string, string>();
            files["MM.sqlite"] = Path.GetFileName(mm);
            files["message_1.sqlite"] = Path.GetFileName(message1);

            // The map holds each database's stored file name, while the result's "file" entry is
            // its full path in the backup folder.
            var counts = ContentUtil.getAllSessionCount(new List<string> { "alice", "bob", "stranger" }, b.dir, files);
            var alice = counts["alice"] as Dictionary<string, object>;
            var bob = counts["bob"] as Dictionary<string, object>;
            Assert.Equal(2, alice["count"]);
            Assert.Equal(mm, alice["file"]);
            Assert.Equal(1, bob["count"]);
            Assert.Equal(message1, bob["file"]);
            // A session user with no chat table in any database gets no entry.
            Assert.False(counts.ContainsKey("stranger"));
        }

        [Fact]
        public void messagesAreReadAfterStartUpToAndWithEnd()
        {
            var b = new TestBackup();
            string db = Path.Combine(b.dir, "MM.sqlite");
            for (int i = 0; i < 3; i++)
            {
                TestBackup.addMessage(db, "alice", i, i, 100 + i, "m" + i, ContentUtil.MediaDownloadTypeText, 0);
            }
            ContentUtil.setDbFile(db);

            // With times 100, 101 and 102, a start of 100 is exclusive and an end of 101
            // inclusive, giving only 101; an end of 0 removes the upper bound, giving 101 and 102.
            Assert.Equal(new object[] { 101 }, ContentUtil.getMessages("alice", 100, 101).Select(m => m["CreateTime"]));
            Assert.Equal(new object[] { 101, 102 }, ContentUtil.getMessages("alice", 100, 0).Select(m => m["CreateTime"]));
        }

        /// <summary>
        /// Builds one chat-table row with fixed local ID 1, server ID 7 and time 100, and parses it
        /// as a message of the given chat.
        /// </summary>
        static Dictionary<string, object> parse(string user, string text, int type, int des)
        {
            var row = new Dictionary<string, object>();
            row["MesLocalID"] = 1;
            row["MesSvrID"] = 7L;
            row["CreateTime"] = 100;
            row["Message"] = text;
            row["Type"] = type;
            row["Des"] = des;
            return ContentUtil.parseMessage(row, user);
        }

        [Fact]
        public void parseMessageSetsDirectionGroupSenderAndText()
        {
            var account = new Dictionary<string, object>();
            account["account"] = "x";
            account["wxid"] = "me";
            // The account's wxid becomes the sender of outgoing messages and the receiver of
            // incoming ones.
            ContentUtil.setAccount(account);

            var sent = parse("alice", "a\u2028b\u2029c", ContentUtil.MediaDownloadTypeText, 0);
            Assert.Equal("me", sent["m_nsFromUsr"]);
            Assert.Equal("alice", sent["m_nsToUsr"]);
            // U+2028 and U+2029 separators become spaces.
            Assert.Equal("a b c", sent["m_nsContent"]);
            var received = parse("alice", "wxid_x:\nhi", ContentUtil.MediaDownloadTypeText, 1);
            Assert.Equal("alice", received["m_nsFromUsr"]);
            Assert.Equal("me", received["m_nsToUsr"]);
            // In a one-to-one chat the "wxid_x:" prefix stays part of the text.
            Assert.Equal("wxid_x:\nhi", received["m_nsContent"]);

            var group = parse(TestBackup.Group, "wxid_x:\nhi", ContentUtil.MediaDownloadTypeText, 1);
            Assert.Equal("wxid_x", group["m_nsRealChatUsr"]);
            Assert.Equal("hi", group["m_nsContent"]);
            var leadingNewline = parse(TestBackup.Group, "\nhi", ContentUtil.MediaDownloadTypeText, 1);
            // An empty name before the newline yields an empty sender and leaves the text
            // untouched.
            Assert.Equal("", leadingNewline["m_nsRealChatUsr"]);
            Assert.Equal("\nhi", leadingNewline["m_nsContent"]);
        }

        [Fact]
        public void voiceLengthIsRoundedUpToWholeSeconds()
        {
            ContentUtil.setAccountFiles(new Dictionary<string, string>());
            string[] lengths = { "<voicemsg/>", "voicelength=\"0\"", "voicelength=\"1000\"", "voicelength=\"1001\"" };
            // Lengths are milliseconds rounded up to whole seconds with a minimum of one: missing
            // or 0 gives 1, 1000 gives 1, 1001 gives 2.
            Assert.Equal(new object[] { 1, 1, 1, 2 }, lengths.Select(l => parse("alice", l, ContentUtil.MediaDownloadTypeAudio, 1)["m_uiVoiceTime"]));
        }
    }
}
