/*
 * Records quality events, appending each as one JSON line with a UTC time, name and parameters to
 * a log file, and decodes Base64 text. The static instance's lock keeps appends made through it
 * from interleaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DataMigration.Utilities.Helper.QualityStatistics
{
    /// <summary>
    /// Quality statistics: each reported event is appended as one JSON line to
    /// &lt;CommonApplicationData&gt;\Evritra\MigrationAssistant\QualityStats\events.log.
    /// </summary>
    public class MetricCollection
    {
        public enum KeyName
        {
            ErrorType
        }

        private static readonly MetricCollection instance = new MetricCollection();
        private readonly object locker = new object();

        public static MetricCollection Instance
        {
            get { return instance; }
        }

        public string StatsFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "MigrationAssistant", "QualityStats", "events.log");
            }
        }

        /// <summary>
        /// Returns false on malformed Base64, leaving text null; bytes that are not valid UTF-8
        /// become replacement characters instead of failing.
        /// </summary>
        public bool TryConvertBase64StringToString(string base64, out string text)
        {
            text = null;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public void EventReport(string eventName, Dictionary<string, string> parameters, bool flag)
        {
            // The time is read before the lock, so overlapping calls may write lines out of time
            // order.
            var line = JsonConvert.SerializeObject(new { Time = DateTime.UtcNow, Event = eventName, Parameters = parameters });
            lock (locker)
            {
                // Creating the folder on every call is a no-op once it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(StatsFilePath));
                File.AppendAllText(StatsFilePath, line + Environment.NewLine);
            }
        }
    }
}
