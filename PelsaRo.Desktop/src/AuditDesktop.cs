/*
 * Keeps a hash-chained audit trail in the log output. When Settings.Current.ClinAudit is on, each
 * Add call builds a record from the current AuditID, the code, the details plus clinical user
 * passed through Crypto.EncryptGlobal, and the previous hash. It hashes that record with a
 * timestamp, logs the record, stores the new hash as PHash and then advances AuditID. AuditID and
 * PHash write through to Settings.Current, so the chain carries on across runs once settings are
 * saved. Add logs through the static Logger, so Logger has to be assigned before Add logs
 * anything.
 */
using Microsoft.Extensions.Logging;
using PelsaRo.Desktop;
using System;
using static PelsaRo.Utilities.Audit;

namespace PelsaRo.Desktop
{
    public class AuditDesktop : PelsaRo.Utilities.Audit
    {
        public static ILogger Logger { get; set; }
        private string auditID;
        private string pHash;

        public PelsaRo.Utilities.Audit.Code AuditCodeDesktop { get; set; }
        public string AuditDetailsDesktop { get; set; }

        /// <summary>
        /// The getter reloads from Settings.Current.AID only while the field is null or empty. The
        /// setter updates the settings object but does not save it; AuditIncrement does the save.
        /// </summary>
        public string AuditID
        {
            set { auditID = value; Settings.Current.AID = auditID; }
            get
            {
                if (String.IsNullOrEmpty(auditID))
                {
                    auditID = Settings.Current.AID;
                }
                return auditID;
            }
        }

        /// <summary>
        /// Works like AuditID but is backed by Settings.Current.PH, and it holds the hash of the
        /// most recent record.
        /// </summary>
        public string PHash
        {
            set { pHash = value; Settings.Current.PH = pHash; }
            get
            {
                if (String.IsNullOrEmpty(pHash))
                {
                    pHash = Settings.Current.PH;
                }
                return pHash;
            }
        }

        /// <summary>
        /// A non-numeric AuditID leaves i at 0, so the next ID is "1"; "41" becomes "42".
        /// Save(false) also persists PHash, because its setter has already written to
        /// Settings.Current.
        /// </summary>
        public void AuditIncrement()
        {
            int i;
            bool success = int.TryParse(AuditID, out i);
            i++;
            AuditID = i.ToString();
            Settings.Current.Save(false);
        }

        public override void Add(PelsaRo.Utilities.Audit.Code code, string details)
        {
            if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Pre-Audit");
            if (Settings.Current.ClinAudit)
            {
                String codeval = code.ToString();
                if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Pre-Data");
                var data = Crypto.EncryptGlobal(details + " User: " + Settings.CurrentClinicalUser);
                if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Post-Data");
                var logToHash = "{AuditID:" + AuditID + ",AuditCode:" + codeval + ",Data:" + data + ",PHash:" + PHash + "}";

                if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Pre-Hash");
                var timeStamp = DateTime.Now;
                // The hash input is the timestamp, PHash and logToHash, and logToHash already
                // contains PHash. Only a reader that has the same timestamp text and previous hash
                // can recompute it.
                var hash = CalculateHash(timeStamp, PHash, logToHash);
                if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Post-Hash");
                // The record is built before PHash and AuditID advance, so it carries the values
                // it was hashed with, the time among them.
                var totalLog = "{AuditID:" + AuditID + ",AuditCode:" + codeval + ",Data:" + data + ",PHash:" + PHash + ",Time:" + timeStamp + ",Hash:" + hash + "}";
                Logger.Log(LogLevel.Information, totalLog);
                // PHash must change before AuditIncrement saves, so the next record chains to this
                // one and both values are stored together.
                PHash = hash;
                AuditIncrement();
            }
            if (Settings.Current.ClinDebug) Logger.Log(LogLevel.Information, "Post-Audit");
        }
        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?' before hashing. The 32-byte digest
        /// becomes a 44-character Base64 string.
        /// </summary>
        public string CalculateHash(System.DateTime TimeStamp, string PreviousHash, string Data)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();

            var inputEncoder = System.Text.Encoding.ASCII;
            var inputBytes = inputEncoder.GetBytes(TimeStamp + "-" + (PreviousHash ?? "") + "-" + Data);

            // hash computed value is in 32 bytes (256 Bits)
            var outputBytes = sha256.ComputeHash(inputBytes);

            return Convert.ToBase64String(outputBytes);
        }
    }
}
