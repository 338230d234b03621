/*
 * Command-line export of message backups: for each account found in the backup folder it writes
 * one data.js per conversation under the output folder. ContentUtil keeps the current account,
 * contacts, database and destination as shared static state, so each setter has to run before the
 * getters that read it. A conversation already exported is reloaded, and only messages newer than
 * its last one are appended, so running again adds only new rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace wxbackup
{
    class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments prints the usage and exits with 1; any extra arguments are
            // ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: wxbackup.exe BACKUP_FOLDER OUTPUT_FOLDER");
                return 1;
            }
            string backup = args[0];
            string output = args[1];
            ContentUtil.setTargetDir(backup);
            foreach (var account in ContentUtil.getAllAccount(backup))
            {
                ContentUtil.setAccount(account);
                Console.WriteLine("account {0} {1} {2} {3}", ContentUtil.getAccountDir(), ContentUtil.getAccountID(), ContentUtil.getAccountName(), ContentUtil.getAccountHead());
                // An account missing any of these three entries, such as one with only a message
                // database, is listed but not exported.
                if (account.ContainsKey("contact") && account.ContainsKey("session") && account.ContainsKey("message"))
                {
                    exportAccount(account, backup, output);
                }
                // Temp files are removed after each account, whether it was exported or not.
                foreach (string file in ContentUtil.getTempFiles())
                {
                    File.Delete(file);
                }
            }
            return 0;
        }

        static void exportAccount(Dictionary<string, object> account, string backup, string output)
        {
            ContentUtil.setContacts(ContentUtil.getAllContact(ContentUtil.getFilePath(backup, account["contact"] as string)));
            List<string> sessions = ContentUtil.getAllSession(ContentUtil.getFilePath(backup, account["session"] as string));
            var counts = ContentUtil.getAllSessionCount(sessions, backup, account["message"] as Dictionary<string, string>);
            ContentUtil.setAccountFiles(ContentUtil.getAllFiles(backup, "Documents/" + ContentUtil.getAccountDir() + "/"));
            var contacts = ContentUtil.getContacts();
            foreach (string user in sessions)
            {
                // A session needs both a message table and a contact, so a session user with
                // neither, such as "stranger" in the tests, is skipped.
                if (!counts.ContainsKey(user) || !contacts.ContainsKey(user))
                {
                    continue;
                }
                var count = counts[user] as Dictionary<string, object>;
                Console.WriteLine("session {0} {1} {2} {3}", contacts[user]["dbContactRemark"], user, count["count"], contacts[user]["dbContactHeadImage"]);
                ContentUtil.setContact(user);
                // setContact comes first because the destination folder is this account folder
                // plus the contact's "<remark>_<user>" name.
                ContentUtil.setDstDir(Path.Combine(output, ContentUtil.getAccountDir()));
                ContentUtil.setDbFile(count["file"] as string);
                string jsPath = Path.Combine(ContentUtil.getDstDir(), "data.js");
                List<Dictionary<string, object>> messages = ContentUtil.getLastMessages(jsPath);
                int last = messages.Count;
                // Only rows newer than the last time already in data.js are read; an end of 0
                // leaves no upper bound.
                foreach (var row in ContentUtil.getMessages(user, ContentUtil.getLastMessageTime(jsPath), 0))
                {
                    messages.Add(ContentUtil.parseMessage(row, user));
                }
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["message"] = messages;
                FileUtil.prepareDir(jsPath);
                // The file holds a JavaScript assignment rather than bare JSON, and is rewritten
                // whole with the old and new messages together.
                File.WriteAllText(jsPath, "var data = " + JsonConvert.SerializeObject(data));
                Console.WriteLine("{0} new messages", messages.Count - last);
            }
        }
    }
}
