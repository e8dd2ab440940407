using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CalraTro
{
    /// <summary>
    /// What was provisioned to the reader hardware and for which reader unit.
    /// </summary>
    internal sealed class LtpkProvisioningRecord
    {
        /// <summary>
        /// Stored together with the reader unit ID, so a record made for one reader is not taken as
        /// proof of provisioning on another reader.
        /// </summary>
        public string ReaderName { get; set; } = "";
        public uint CollectorId { get; set; }
        public uint LtpkVersion { get; set; }
        /// <summary>
        /// A hash is stored instead of the key itself, so the file can confirm a match without
        /// holding the key.
        /// </summary>
        public string LtpkSha256 { get; set; } = "";
        /// <summary>
        /// ReaderLogic.ReaderUnitIdFromInstanceIds.
        /// </summary>
        public string ReaderUnitId { get; set; } = "";
    }

    /// <summary>
    /// Loads and saves the LTPK provisioning record on disk.
    /// </summary>
    internal static class LtpkProvisioningStore
    {
        public static string DefaultPath
        {
            get
            {
                // Stored per user, under local application data.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Cyteno", "ltpk_provisioning.json");
            }
        }

        /// <summary>
        /// Reads the record; returns null when it is missing or unreadable.
        /// </summary>
        public static LtpkProvisioningRecord Load(string path, out string error)
        {
            error = null;
            try
            {
                if (!File.Exists(path))
                    return null;
                // A null here means the file exists but could not be parsed. That is reported in
                // error, while a missing file returns null with no error.
                var record = ReaderLogic.ParseLtpkRecord(File.ReadAllText(path));
                if (record == null)
                    error = "ltpk_provisioning.json is unreadable — treating LTPK as not provisioned";
                return record;
            }
            catch (Exception ex)
            {
                error = "could not read ltpk_provisioning.json: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes a temp file and promotes it, so a killed process cannot leave half a record.
        /// </summary>
        public static bool Save(string path, LtpkProvisioningRecord record, out string error)
        {
            error = null;
            try
            {
                // Creates the folder on the first save; it does nothing if the folder already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                // UTF-8 without a BOM, so the file starts directly with the JSON text.
                File.WriteAllText(tmp, ReaderLogic.SerializeLtpkRecord(record), new UTF8Encoding(false));
                // Replace overwrites in place; Move is the first-write case,
                // where the target does not exist yet.
                if (File.Exists(path))
                {
                    // If Replace fails with an IOException, the record is copied over instead;
                    // that copy is not atomic.
                    try { File.Replace(tmp, path, null); }
                    catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
                }
                else
                {
                    File.Move(tmp, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "could not write ltpk_provisioning.json: " + ex.Message;
                return false;
            }
        }
    }
}
