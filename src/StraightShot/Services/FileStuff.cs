/*
 * Keeps per-device state in plain files in the app data folder. These are a timestamped log, a
 * register file holding the device guid, a three-line stay-logged-in file and three game files of
 * '|'-separated records. Game records are only appended, and are read back whole into dictionaries
 * keyed by the first field or into a list; removeLocalFiles deletes the three together. The device
 * guid also sets encryptString's key, and LoggedInUserId is the user DBStuff passes to its
 * queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StraightShot.Models;
using ParticipantsInfo = SelreTix.Data.Models.Participant;

namespace StraightShot.Services
{
    /// <summary>
    /// The device's own files, all in FileSystem.AppDataDirectory: the log, the device register
    /// file, the stay-logged-in file and the game files (one record a line, fields split by '|').
    /// </summary>
    public static class FileStuff
    {
        /// <summary>
        /// Fields are joined with no escaping, and reads split on this character. A written value
        /// must therefore contain no '|' and no line break, or later fields move out of place.
        /// </summary>
        const char Sep = '|';
        const string LogFile = "selretix.log";
        const string RegisterFile = "register.txt";
        const string UserFile = "userlogin.txt";
        const string EventsFile = "events.txt";
        const string ParticipantsFile = "participants.txt";
        const string RoundsFile = "rounds.txt";

        /// <summary>
        /// Set by DBStuff.insertAppUser and changeAppUserDevice, and read by DBStuff as the user
        /// for its local queries.
        /// </summary>
        public static string LoggedInUserId { get; set; } = "";

        static string PathOf(string name) => Path.Combine(FileSystem.AppDataDirectory, name);

        /// <summary>
        /// A missing file reads as no lines, so the readers below return empty collections until
        /// the first write.
        /// </summary>
        static string[] ReadLines(string name) =>
            File.Exists(PathOf(name)) ? File.ReadAllLines(PathOf(name)) : Array.Empty<string>();

        /// <summary>
        /// AppendAllText creates the file when it is absent. string.Join formats numbers in the
        /// current culture, so a summary of 9.5 is written as "9,5" under a comma-decimal culture.
        /// </summary>
        static void AppendRecord(string name, params object[] fields) =>
            File.AppendAllText(PathOf(name), string.Join(Sep, fields) + Environment.NewLine);

        public static void insertLog(string text)
        {
            // Any failure while writing is swallowed, so logging never throws into its callers.
            try
            {
                File.AppendAllText(PathOf(LogFile), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }

        // ---------------- device registration ----------------
        public static string createRegisterFile()
        {
            // The default "D" format keeps hyphens, unlike generateRandomId. Any existing register
            // file is overwritten, which changes the key encryptString uses.
            string guid = Guid.NewGuid().ToString();
            File.WriteAllText(PathOf(RegisterFile), guid);
            return guid;
        }

        public static bool registerFileExists() => File.Exists(PathOf(RegisterFile));

        /// <summary>
        /// Trim drops any trailing whitespace or newline, and a missing file gives "".
        /// </summary>
        public static string getDeviceGuid() => registerFileExists() ? File.ReadAllText(PathOf(RegisterFile)).Trim() : "";

        /// <summary>
        /// File.Delete does not throw when the file is already gone.
        /// </summary>
        public static void deleteDeviceGuidFile() => File.Delete(PathOf(RegisterFile));

        // ---------------- stay logged in ----------------
        public static void createuserLoginFile(string userId, string loginId, string password) =>
            File.WriteAllLines(PathOf(UserFile), new[] { userId, loginId, password });

        public static bool userFileExists() => File.Exists(PathOf(UserFile));

        /// <summary>
        /// Index 0 is the user id, 1 the login and 2 the password, as createuserLoginFile writes
        /// them. A missing or short file gives "".
        /// </summary>
        static string userFileLine(int index)
        {
            string[] lines = ReadLines(UserFile);
            return lines.Length > index ? lines[index] : "";
        }

        public static string getUserId() => userFileLine(0);

        public static string getUserLoginId() => userFileLine(1);

        public static string getUserPassword() => userFileLine(2);

        public static void deleteUserFile() => File.Delete(PathOf(UserFile));

        /// <summary>
        /// AES with a key derived from the device guid; the random IV leads the Base64 text.
        /// </summary>
        public static string encryptString(string text)
        {
            using Aes aes = Aes.Create();
            // The key is the SHA-256 of the device guid, 32 bytes, so AES-256. Text encrypted here
            // can be decrypted only while the same register file is in place.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(getDeviceGuid()));
            // Aes.Create supplies a random IV, and CBC uses PKCS7 padding by default. For example,
            // 5 bytes of text become 16 cipher bytes, plus the 16-byte IV gives 32 bytes, which
            // encode as 44 Base64 characters.
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), aes.IV);
            byte[] all = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(all, 0);
            cipher.CopyTo(all, aes.IV.Length);
            return Convert.ToBase64String(all);
        }

        // ---------------- game files ----------------
        public static string insertLocalEvent(string name, string type, int distance, string unit, string eid)
        {
            // A given eid is kept, such as an id copied from the server; an empty one gets a new
            // id.
            string key = string.IsNullOrEmpty(eid) ? DBStuff.generateRandomId() : eid;
            AppendRecord(EventsFile, key, name, type, distance, unit);
            return key;
        }

        public static string insertLocalparticipant(string fname, string lname, string pid)
        {
            string key = string.IsNullOrEmpty(pid) ? DBStuff.generateRandomId() : pid;
            AppendRecord(ParticipantsFile, key, fname, lname);
            return key;
        }

        public static void insertLocalRound(string eid, string pid, string round, int missing, int ring1, int ring2, int ring3, int ring4, double summary) =>
            AppendRecord(RoundsFile, eid, pid, round, missing, ring1, ring2, ring3, ring4, summary);

        public static Dictionary<string, Events> getFileEvents()
        {
            var events = new Dictionary<string, Events>();
            foreach (string line in ReadLines(EventsFile))
            {
                string[] f = line.Split(Sep);
                // The distance field is parsed with Convert.ToInt32. A later record with the same
                // key replaces the earlier one, so the last line wins.
                events[f[0]] = new Events(f[0], f[1], f[2], Convert.ToInt32(f[3]), f[4], 0);
            }
            return events;
        }

        public static Dictionary<string, Participants> getFileParticipants()
        {
            var participants = new Dictionary<string, Participants>();
            foreach (string line in ReadLines(ParticipantsFile))
            {
                string[] f = line.Split(Sep);
                // Same layout rule as events: the first field is the key, and a repeated pid keeps
                // its last names.
                participants[f[0]] = new Participants(f[0], f[1], f[2], 0);
            }
            return participants;
        }

        public static List<EventData> getFileEventDetails()
        {
            var details = new List<EventData>();
            foreach (string line in ReadLines(RoundsFile))
            {
                string[] f = line.Split(Sep);
                // All nine stored fields pass through as strings, with "0" added as the tenth.
                // Unlike the other readers, every line is kept, duplicates included.
                details.Add(new EventData(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8], "0"));
            }
            return details;
        }

        public static void removeLocalFiles()
        {
            // Only the three game files are removed; the log, register and login files stay.
            File.Delete(PathOf(EventsFile));
            File.Delete(PathOf(ParticipantsFile));
            File.Delete(PathOf(RoundsFile));
        }

        public static bool downloadActiveparticipants(List<ParticipantsInfo> participants)
        {
            try
            {
                // Each server participant is appended under its own Pid. A failure stops the loop,
                // but records already appended stay in the file.
                foreach (ParticipantsInfo p in participants)
                    insertLocalparticipant(p.FirstName, p.LastName, p.Pid);
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Participants download failed: " + ex.Message);
                return false;
            }
        }
    }
}
