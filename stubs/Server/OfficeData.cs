// Stand-in for the office's web API (Project Hours back end): the office's data (read from
// data.json), the relative dates it may use, and the mutable state (sessions, devices, read marks,
// uploaded registrations) that is kept in memory and optionally saved to a JSON file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ProjectHours.Server
{
    /// <summary>
    /// Dates in data.json. Besides a plain ISO date ("2026-12-01", optionally "2026-12-01T09:30"),
    /// a date may be written relative to the server's local date when it is used:
    ///   "today", "today+N", "today-N"  N days after / before today;
    ///   "month+K:DD", "month-K:DD"     day DD of the month K months after / before the current one
    ///                                  ("month+0:01" is the 1st of this month, "month-1:15" the
    ///                                  15th of last month); DD past the month's end is clamped.
    /// A relative date may carry a time of day: "today-1T09:15", "month-1:15T07:30".
    /// </summary>
    public static class RelativeDate
    {
        public static DateTime Today => DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);

        public static DateTime Resolve(string spec) => Resolve(spec, Today);

        public static DateTime Resolve(string spec, DateTime today)
        {
            if (string.IsNullOrWhiteSpace(spec))
                throw new FormatException("empty date");
            string text = spec.Trim();
            DateTime result;
            if (text.StartsWith("today", StringComparison.Ordinal) || text.StartsWith("month", StringComparison.Ordinal))
            {
                TimeSpan timeOfDay = TimeSpan.Zero;
                int t = text.IndexOf('T');
                if (t > 0)
                {
                    timeOfDay = TimeSpan.Parse(text.Substring(t + 1), CultureInfo.InvariantCulture);
                    text = text.Substring(0, t);
                }
                string offset = text.Substring(5);
                if (text.StartsWith("today", StringComparison.Ordinal))
                {
                    result = today.Date.AddDays(offset.Length == 0 ? 0 : int.Parse(offset, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
                }
                else
                {
                    string[] parts = offset.Split(':');
                    if (parts.Length != 2)
                        throw new FormatException("expected month+K:DD in '" + spec + "'");
                    int months = int.Parse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                    int day = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    DateTime first = new DateTime(today.Year, today.Month, 1).AddMonths(months);
                    day = Math.Max(1, Math.Min(day, DateTime.DaysInMonth(first.Year, first.Month)));
                    result = first.AddDays(day - 1);
                }
                result = result.Add(timeOfDay);
            }
            else
            {
                result = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            return DateTime.SpecifyKind(result, DateTimeKind.Unspecified);
        }
    }

    // ---- The office's data (data.json). Property names are those of the protocol where the rows
    // ---- are sent as they are.

    public class OfficeData
    {
        public OfficeOptions Options { get; set; } = new OfficeOptions();
        public List<OfficeWorker> Workers { get; set; } = new List<OfficeWorker>();
        public List<OfficeSite> ConstructionSites { get; set; } = new List<OfficeSite>();
        public List<OfficeCost> Costs { get; set; } = new List<OfficeCost>();
        public List<OfficeWorkerCost> WorkersCosts { get; set; } = new List<OfficeWorkerCost>();
        public List<OfficeTool> Tools { get; set; } = new List<OfficeTool>();
        public List<OfficeKindOfWork> KindOfWorks { get; set; } = new List<OfficeKindOfWork>();
        public List<OfficeWorkerPlanning> WorkersPlanning { get; set; } = new List<OfficeWorkerPlanning>();
        public List<OfficeToolPlanning> ToolsPlanning { get; set; } = new List<OfficeToolPlanning>();
        public List<OfficeMessage> Messages { get; set; } = new List<OfficeMessage>();
        public List<SeedWorkerRegistration> WorkerRegistrations { get; set; } = new List<SeedWorkerRegistration>();
        public List<SeedToolRegistration> ToolRegistrations { get; set; } = new List<SeedToolRegistration>();
        public List<SeedManagerRegistration> ManagerRegistrations { get; set; } = new List<SeedManagerRegistration>();

        public static OfficeData Load(string path)
        {
            OfficeData data = JsonConvert.DeserializeObject<OfficeData>(File.ReadAllText(path))
                ?? throw new InvalidDataException(path + " is empty.");
            data.Options = data.Options ?? new OfficeOptions();
            // Every date is resolved once here so that a mistyped one stops the server at start.
            var dates = data.WorkersPlanning.Select(p => p.RegistrationDate)
                .Concat(data.ToolsPlanning.Select(p => p.RegistrationDate))
                .Concat(data.Messages.Select(m => m.MessageDate))
                .Concat(data.WorkerRegistrations.Select(r => r.RegistrationDate))
                .Concat(data.ToolRegistrations.Select(r => r.RegistrationDate))
                .Concat(data.ManagerRegistrations.Select(r => r.RegistrationDate));
            foreach (string date in dates)
            {
                try { RelativeDate.Resolve(date); }
                catch (Exception ex) { throw new InvalidDataException(path + ": bad date '" + date + "': " + ex.Message); }
            }
            return data;
        }

        public OfficeWorker FindWorker(string workerNumber) =>
            Workers.FirstOrDefault(w => w.WorkerNumber == (workerNumber ?? "").Trim());

        public OfficeSite FindSite(string code) => ConstructionSites.FirstOrDefault(s => s.ConstructionSiteCode == code);

        public OfficeTool FindTool(string code) => Tools.FirstOrDefault(t => t.ToolCode == code);

        /// <summary>The prefix a site's phases share: its code less the trailing "000" groups.</summary>
        public static string PhasePrefix(string siteCode)
        {
            string prefix = siteCode ?? "";
            if (prefix.Length != 12)
                return prefix;
            for (int group = 0; group < 3 && prefix.EndsWith("000", StringComparison.Ordinal); group++)
                prefix = prefix.Substring(0, prefix.Length - 3);
            return prefix;
        }
    }

    public class OfficeOptions
    {
        public int WorkingPhase { get; set; }
        public int Cost { get; set; }
        public int KindOfWork { get; set; }
        public bool ToolRegistrationsEnabled { get; set; }
        public bool MessagesEnabled { get; set; }
        public bool NotesEnabled { get; set; }
        public bool AttachmentsEnabled { get; set; }
    }

    public class OfficeWorker
    {
        public string WorkerNumber { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Position { get; set; }
        public string DailyHours { get; set; }
        public bool SiteManagerMode { get; set; }
    }

    public class OfficeSite
    {
        public string ConstructionSiteCode { get; set; }
        public string ConstructionSiteFormatCode { get; set; }
        public string ConstructionSiteDescription { get; set; }
        public bool IsPhase { get; set; }
        public int? Kilometres { get; set; }
    }

    public class OfficeCost
    {
        public string CostCode { get; set; }
        public string CostDescription { get; set; }
        public bool StarEndRequired { get; set; }
    }

    public class OfficeWorkerCost
    {
        public string WorkerPosition { get; set; }
        public string CostCode { get; set; }
    }

    public class OfficeTool
    {
        public string ToolCode { get; set; }
        public string ToolDescription { get; set; }
        public string ToolCategory { get; set; }
    }

    public class OfficeKindOfWork
    {
        public string KindOfWorkCode { get; set; }
        public string KindOfWorkDescription { get; set; }
        public string ToolCategory { get; set; }
    }

    public class OfficeWorkerPlanning
    {
        public string WorkerNumber { get; set; }
        public string RegistrationDate { get; set; }
        public string WorkingPhaseCode { get; set; }
    }

    public class OfficeToolPlanning
    {
        public string ToolCode { get; set; }
        public string RegistrationDate { get; set; }
        public string WorkingPhaseCode { get; set; }
        public decimal WorkedHours { get; set; }
    }

    /// <summary>A message; with a WorkerNumber it is private to that worker, without one it is for everybody.</summary>
    public class OfficeMessage
    {
        public int MessageID { get; set; }
        public string WorkerNumber { get; set; }
        public string MessageTitle { get; set; }
        public string MessageDescription { get; set; }
        public string MessageHTML { get; set; }
        public string MessageDate { get; set; }

        [JsonIgnore] public bool IsPrivate => !string.IsNullOrEmpty(WorkerNumber);

        public bool IsFor(string workerNumber) => !IsPrivate || WorkerNumber == workerNumber;
    }

    public class SeedWorkerRegistration
    {
        public string WorkerNumber { get; set; }
        public string RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public int? Kilometres { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();

        public WorkerRegistrationRecord ToRecord() => new WorkerRegistrationRecord
        {
            Owner = WorkerNumber,
            WorkerNumber = WorkerNumber,
            RegistrationDate = RelativeDate.Resolve(RegistrationDate),
            ConstructionSiteCode = ConstructionSiteCode,
            WorkingPhaseCode = WorkingPhaseCode,
            CostCode = CostCode,
            WorkedHours = WorkedHours,
            Notes = Notes,
            Kilometres = Kilometres,
            StartTime = StartTime,
            EndTime = EndTime,
            Attachments = (Attachments ?? new List<string>()).Select(f => new AttachmentRecord { FileName = f }).ToList(),
        };
    }

    public class SeedToolRegistration
    {
        public string WorkerNumber { get; set; }
        public string RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string ToolCode { get; set; }
        public string KindOfWorkCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }

        public ToolRegistrationRecord ToRecord() => new ToolRegistrationRecord
        {
            Owner = WorkerNumber,
            WorkerNumber = WorkerNumber,
            RegistrationDate = RelativeDate.Resolve(RegistrationDate),
            ConstructionSiteCode = ConstructionSiteCode,
            WorkingPhaseCode = WorkingPhaseCode,
            ToolCode = ToolCode,
            KindOfWorkCode = KindOfWorkCode,
            WorkedHours = WorkedHours,
            Notes = Notes,
        };
    }

    public class SeedManagerRegistration
    {
        public string RegistrationUser { get; set; }
        public string RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
        public string Notes { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();
        public List<CrewHours> Workers { get; set; } = new List<CrewHours>();
        public List<ToolHours> Tools { get; set; } = new List<ToolHours>();

        public ManagerRegistrationRecord ToRecord() => new ManagerRegistrationRecord
        {
            RegistrationUser = RegistrationUser,
            RegistrationDate = RelativeDate.Resolve(RegistrationDate),
            ConstructionSiteCode = ConstructionSiteCode,
            WorkingPhaseCode = WorkingPhaseCode,
            CostCode = CostCode,
            Notes = Notes,
            StartTime = StartTime,
            EndTime = EndTime,
            Attachments = (Attachments ?? new List<string>()).Select(f => new AttachmentRecord { FileName = f }).ToList(),
            Workers = Workers ?? new List<CrewHours>(),
            Tools = Tools ?? new List<ToolHours>(),
        };
    }

    // ---- Mutable state: what the app has told the office. Public so tests can inspect it.

    public class OfficeState
    {
        /// <summary>Session token issued at login, by worker number (one valid token per worker).</summary>
        public Dictionary<string, string> SessionTokens { get; set; } = new Dictionary<string, string>();
        /// <summary>Messaging (push) token of the worker's device, by worker number.</summary>
        public Dictionary<string, string> DeviceTokens { get; set; } = new Dictionary<string, string>();
        public List<LogoutRecord> Logouts { get; set; } = new List<LogoutRecord>();
        public List<ReadMark> ReadMarks { get; set; } = new List<ReadMark>();
        public List<WorkerRegistrationRecord> WorkerRegistrations { get; set; } = new List<WorkerRegistrationRecord>();
        public List<ToolRegistrationRecord> ToolRegistrations { get; set; } = new List<ToolRegistrationRecord>();
        public List<ManagerRegistrationRecord> ManagerRegistrations { get; set; } = new List<ManagerRegistrationRecord>();
        /// <summary>Last id given to an uploaded registration (worker, tool or manager group).</summary>
        public int LastRegistrationID { get; set; }

        public bool IsRead(string workerNumber, int messageID) =>
            ReadMarks.Any(m => m.WorkerNumber == workerNumber && m.MessageID == messageID);

        public OfficeState Copy() => JsonConvert.DeserializeObject<OfficeState>(JsonConvert.SerializeObject(this));
    }

    public class LogoutRecord
    {
        public string WorkerNumber { get; set; }
        /// <summary>The messaging token the device sent with the logout (may be empty).</summary>
        public string DeviceToken { get; set; }
        public DateTime Time { get; set; }
    }

    public class ReadMark
    {
        public string WorkerNumber { get; set; }
        public int MessageID { get; set; }
        public DateTime Time { get; set; }
    }

    public class AttachmentRecord
    {
        public string FileName { get; set; }
        /// <summary>The decoded bytes of the uploaded file; null for seeded rows or an upload without payload.</summary>
        public byte[] Content { get; set; }
        [JsonIgnore] public int Length => Content?.Length ?? 0;
    }

    public class WorkerRegistrationRecord
    {
        public int RegistrationID { get; set; }
        /// <summary>The worker whose history holds the row: the Auth worker of the upload.</summary>
        public string Owner { get; set; }
        /// <summary>The WorkerNumber field of the upload, as sent.</summary>
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public int? Kilometres { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public List<AttachmentRecord> Attachments { get; set; } = new List<AttachmentRecord>();
        public DateTime ReceivedAt { get; set; }
    }

    public class ToolRegistrationRecord
    {
        public int RegistrationID { get; set; }
        public string Owner { get; set; }
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string ToolCode { get; set; }
        public string KindOfWorkCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public DateTime ReceivedAt { get; set; }
    }

    public class ManagerRegistrationRecord
    {
        public int RegistrationID { get; set; }
        /// <summary>The site manager who sent the group.</summary>
        public string RegistrationUser { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
        public string Notes { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public List<AttachmentRecord> Attachments { get; set; } = new List<AttachmentRecord>();
        public List<CrewHours> Workers { get; set; } = new List<CrewHours>();
        public List<ToolHours> Tools { get; set; } = new List<ToolHours>();
        public DateTime ReceivedAt { get; set; }
    }

    /// <summary>One worker's hours in a site manager's group (protocol name: WorkerHour).</summary>
    public class CrewHours
    {
        public string WorkerNumber { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public decimal WorkedHours { get; set; }
        public int? Kilometres { get; set; }
    }

    /// <summary>One tool's hours in a site manager's group (protocol name: ToolHour).</summary>
    public class ToolHours
    {
        public string ToolCode { get; set; }
        public string ToolDescription { get; set; }
        public decimal WorkedHours { get; set; }
    }
}
