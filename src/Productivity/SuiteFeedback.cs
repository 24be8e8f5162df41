/*
 * Stores each user feedback report as its own JSON file in a FeedbackReports folder under a given
 * root, and reads them back for a single product. Save checks the input, stamps a new GUID and UTC
 * time, writes a .tmp file, then renames it to <guid>.json, so Read, which lists only *.json,
 * never picks up a half-written file. Read returns this product's reports, newest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Productivity
{
    internal sealed class SuiteFeedback
    {
        private readonly string folder;
        private readonly string app;

        /// <summary>
        /// MaxJsonLength is raised so that long messages can be serialized and parsed without
        /// hitting the serializer's length limit.
        /// </summary>
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal SuiteFeedback(string root, string product)
        {
            folder = Path.Combine(root, "FeedbackReports");
            app = product;
        }

        internal Report Save(string kind, string name, string message)
        {
            // Only these two kinds are accepted; an empty or whitespace-only message fails with
            // the same exception.
            if ((kind != "issue" && kind != "recommendation") || string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidDataException("Write your feedback first.");
            }
            Directory.CreateDirectory(folder);
            Report report = new Report();
            report.id = Guid.NewGuid().ToString("D");
            report.app = app;
            report.kind = kind;
            report.name = (name ?? "").Trim();
            report.message = message.Trim();
            // The timestamp has a fixed width, so the ordinal string comparison in Read orders
            // reports by time.
            report.at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, report.id);
            // CreateNew throws if a .tmp file with this id already exists.
            using (StreamWriter writer = new StreamWriter(new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)))
            {
                writer.Write(Json.Serialize(report));
            }
            File.Move(path + ".tmp", path + ".json");
            return report;
        }

        internal List<Report> Read()
        {
            List<Report> reports = new List<Report>();
            Directory.CreateDirectory(folder);
            foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
            {
                Guid id;
                // Files whose names are not hyphenated GUIDs are ignored, as are files that are
                // reparse points.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out id) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                {
                    Report report = Json.Deserialize<Report>(File.ReadAllText(path));
                    // The id stored in the JSON must match the file name. A single file that fails
                    // any of these checks aborts the whole read instead of being skipped.
                    if (report == null || report.app != app || report.message == null || id.ToString("D") != report.id)
                    {
                        throw new InvalidDataException("A saved report is unreadable.");
                    }
                    reports.Add(report);
                }
            }
            // The arguments are compared as y before x, which puts the newest reports first.
            reports.Sort(delegate(Report x, Report y) { return string.CompareOrdinal(y.at, x.at); });
            return reports;
        }

        internal sealed class Report
        {
            public string id, app, kind, name, message, at;
            public override string ToString()
            {
                // Any kind other than "recommendation" is labelled Issue, and the name part is
                // left out when the name is empty.
                return (kind == "recommendation" ? "Recommendation" : "Issue") + (string.IsNullOrEmpty(name) ? "" : " · " + name) + " · " + at;
            }
        }
    }
}
