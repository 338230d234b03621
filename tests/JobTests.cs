/*
 * End-to-end tests that build a backup with TestBackup.standard, run Main against it and inspect
 * the accounts found, the data.js of each conversation and the media copied or converted beside
 * it. They cover account listing, incremental export on a second run, media renamed by server ID,
 * and voice conversion to MP3.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace wxbackup.Tests
{
    public class JobTests
    {
        [Fact]
        public void listsEachAccountWithItsFilesAndSetting()
        {
            var b = TestBackup.standard();
            ContentUtil.setTargetDir(b.dir);
            var accounts = ContentUtil.getAllAccount(b.dir);

            // Both account folders are listed; their order is not relied on, hence the sort.
            Assert.Equal(new[] { TestBackup.Account, TestBackup.Second }, accounts.Select(a => a["account"] as string).OrderBy(a => a));
            var first = accounts.First(a => (a["account"] as string) == TestBackup.Account);
            Assert.Equal("wxid_me", first["wxid"]);
            Assert.Equal("Me", first["name"]);
            Assert.Equal("http://head.example/mmhead/me/132", first["head"]);
            Assert.True(first.ContainsKey("contact") && first.ContainsKey("session") && first.ContainsKey("setting"));
            // The message entry maps database names to their files, and both MM.sqlite and
            // message_1.sqlite are found.
            Assert.Equal(new[] { "MM.sqlite", "message_1.sqlite" }, (first["message"] as Dictionary<string, string>).Keys.OrderBy(k => k, StringComparer.Ordinal));

            // The second account has no mmsetting.archive: empty values, not the first one's.
            var second = accounts.First(a => (a["account"] as string) == TestBackup.Second);
            Assert.Equal("", second["wxid"]);
            Assert.Equal("", second["name"]);
            Assert.Equal("", second["head"]);
            // Setting the first account and then the second checks that the second's empty head
            // replaces the first's instead of keeping it.
            ContentUtil.setAccount(first);
            ContentUtil.setAccount(second);
            Assert.Equal("", ContentUtil.getAccountHead());
        }

        [Fact]
        public void exportsEachConversationAndAppendsOnlyNewerMessages()
        {
            var b = TestBackup.standard();
            Assert.Equal(0, b.run());

            var alice = b.messages("Alice_alice");
            // Alice's five rows come out in server-ID order; Des 0 makes the account the sender
            // and Des 1 makes alice the sender.
            Assert.Equal(new long[] { 1001, 1002, 1003, 1004, 1005 }, alice.Select(m => (long)m["m_uiMesSvrID"]));
            Assert.Equal("wxid_me", alice[0]["m_nsFromUsr"]);
            Assert.Equal("alice", alice[0]["m_nsToUsr"]);
            Assert.Equal("hi there", alice[0]["m_nsContent"]);
            Assert.Equal("alice", alice[1]["m_nsFromUsr"]);
            // Media paths use backslashes and are named by the server ID, though the stored
            // thumbnail is 2.pic_thum after local ID 2.
            Assert.Equal("image\\1002_thum.jpg", alice[1]["m_nsThumbnail"]);
            Assert.Equal("audio\\1003.mp3", alice[2]["m_nsContent"]);
            // A voicelength of 1000 gives 1 second.
            Assert.Equal(1, (int)alice[2]["m_uiVoiceTime"]);
            Assert.Equal("video\\1004.mp4", alice[3]["m_nsContent"]);
            var group = b.messages("Team_" + TestBackup.Group);
            // The group row "wxid_x:\nhi all" is split into its real sender and its text.
            Assert.Equal("wxid_x", group[0]["m_nsRealChatUsr"]);
            Assert.Equal("hi all", group[0]["m_nsContent"]);
            Assert.Single(b.messages("Bobby_bob"));

            // A bob message at time 201, later than his last exported 200, is added; the second
            // run must append only it and leave alice's five unchanged.
            TestBackup.addMessage(b.mm, "bob", 2, 2002, 201, "again", ContentUtil.MediaDownloadTypeText, 0);
            Assert.Equal(0, b.run());
            var bob = b.messages("Bobby_bob");
            Assert.Equal(new[] { "hello bob", "again" }, bob.Select(m => (string)m["m_nsContent"]));
            Assert.Equal(5, b.messages("Alice_alice").Count);
        }

        [Fact]
        public void copiesImagesThumbnailsAndVideosBesideTheConversation()
        {
            var b = TestBackup.standard();
            b.run();

            Assert.Equal("IMAGE", File.ReadAllText(Path.Combine(b.contactDir("Alice_alice"), "image", "1002.jpg")));
            Assert.Equal("THUMB", File.ReadAllText(Path.Combine(b.contactDir("Alice_alice"), "image", "1002_thum.jpg")));
            Assert.Equal("VIDEO", File.ReadAllText(Path.Combine(b.contactDir("Alice_alice"), "video", "1004.mp4")));
            // The group's short video, local ID 2, is stored as 2.mp4 and exported as 3002.mp4
            // after its server ID.
            Assert.Equal("SHORT", File.ReadAllText(Path.Combine(b.contactDir("Team_" + TestBackup.Group), "video", "3002.mp4")));
            // An image that Manifest.db does not list keeps its name, and nothing is copied.
            Assert.Equal("image\\1005.jpg", b.messages("Alice_alice")[4]["m_nsContent"]);
            Assert.False(File.Exists(Path.Combine(b.contactDir("Alice_alice"), "image", "1005.jpg")));
        }

        [Fact]
        public void turnsVoiceClipsIntoMp3AndRemovesThePcm()
        {
            var b = TestBackup.standard();
            b.run();

            string mp3 = Path.Combine(b.contactDir("Alice_alice"), "audio", "1003.mp3");
            // Needs ffprobe on the path; it prints the MP3's duration in seconds, which for the
            // one-second clip must fall between 0.9 and 1.2.
            var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + mp3 + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            double seconds = double.Parse(probe.StandardOutput.ReadToEnd().Trim(), System.Globalization.CultureInfo.InvariantCulture);
            probe.WaitForExit();
            Assert.InRange(seconds, 0.9, 1.2);
            // No intermediate .pcm file may remain anywhere in the output.
            Assert.Empty(Directory.GetFiles(b.output, "*.pcm", SearchOption.AllDirectories));
        }
    }
}
