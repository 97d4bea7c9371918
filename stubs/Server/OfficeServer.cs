// Stand-in for the office's web API (Project Hours back end): the HTTP server (HttpListener on
// http://127.0.0.1:{port}/ProjectHours/), the api/app/ routes the app calls, and the console
// entry point. Every answer is computed from the request, the office's data and the state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace ProjectHours.Server
{
    public class OfficeServer : IDisposable
    {
        public const string Ok = "OK";
        public const string Ko = "KO";
        public const string InvalidToken = "INVALID_TOKEN";
        public const string InvalidUser = "INVALID_USER";

        // Newtonsoft defaults, except that dates are written with no zone ("2024-03-05T00:00:00").
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified };
        static readonly object[] None = new object[0];

        readonly object _sync = new object();
        readonly List<Route> _routes;
        OfficeState _state = new OfficeState();
        DateTime? _stateFileStamp; // last write time of the state file when this server last read or wrote it
        DateTime _dataFileStamp; // last write time of the data file when this server read it
        HttpListener _listener;
        Thread _acceptLoop;

        public OfficeServer(string dataPath, string statePath = null)
        {
            DataPath = dataPath ?? throw new ArgumentNullException(nameof(dataPath));
            StatePath = statePath;
            Data = OfficeData.Load(dataPath);
            _dataFileStamp = File.GetLastWriteTimeUtc(dataPath);
            ReloadStateIfChanged(throwOnError: true);
            _routes = new List<Route>
            {
                new Route("POST", "api/app/login", Login),
                new Route("POST", "api/app/register_device/{}", RegisterDevice),
                new Route("POST", "api/app/logout", Logout),
                new Route("POST", "api/app/app_tables", AppTables),
                new Route("POST", "api/app/messages", Messages),
                new Route("PUT", "api/app/messages/{}", MarkMessageRead),
                new Route("POST", "api/app/registrations/manager/{}/{}", ManagerHistory),
                new Route("POST", "api/app/registrations/{}/{}", WorkerHistory),
                new Route("POST", "api/app/worker_registration", UploadWorkerRegistration),
                new Route("POST", "api/app/tool_registration", UploadToolRegistration),
                new Route("POST", "api/app/manager_registration", UploadManagerRegistration),
            };
        }

        public string DataPath { get; }
        public string StatePath { get; }
        /// <summary>The office's data as read from the data file (read again when the file changes).</summary>
        public OfficeData Data { get; private set; }
        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/ProjectHours/";
        /// <summary>Receives one line per request when set (the console program prints them).</summary>
        public Action<string> Log { get; set; }

        /// <summary>A snapshot (deep copy) of the mutable state, safe to read while the server runs.</summary>
        public OfficeState State
        {
            get { lock (_sync) { ReloadStateIfChanged(false); return _state.Copy(); } }
        }

        /// <summary>Makes every session token invalid, as deleting the state file does.</summary>
        public void ClearSessions()
        {
            lock (_sync) { ReloadStateIfChanged(false); _state.SessionTokens.Clear(); SaveState(); }
        }

        public void Start(int port)
        {
            if (_listener != null)
                throw new InvalidOperationException("The server is already started.");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/ProjectHours/");
            listener.Start();
            Port = port;
            _listener = listener;
            _acceptLoop = new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "OfficeServer " + port };
            _acceptLoop.Start();
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null)
                return;
            try { listener.Stop(); listener.Close(); } catch (Exception) { /* already closed */ }
            _acceptLoop?.Join(2000);
        }

        public void Dispose() => Stop();

        // ---------------------------------------------------------------- HTTP plumbing

        void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { break; } // Stop() closes the listener under GetContext
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath;
            int httpStatus;
            object reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                httpStatus = Dispatch(method, path, body, out reply);
            }
            catch (Exception ex)
            {
                httpStatus = 500;
                reply = Status(Ko, "Errore interno del server: " + ex.Message);
            }
            string json = JsonConvert.SerializeObject(reply, Json);
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                context.Response.StatusCode = httpStatus;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Log?.Invoke("could not answer " + method + " " + path + ": " + ex.Message);
                return;
            }
            Match status = Regex.Match(json, "\"Status\":\"([^\"]*)\"");
            Log?.Invoke(method + " " + path + " -> " + httpStatus + " " + (status.Success ? status.Groups[1].Value : ""));
        }

        int Dispatch(string method, string path, string body, out object reply)
        {
            string relative = path;
            const string basePath = "/ProjectHours/";
            if (relative.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring(basePath.Length);
            string[] segments = relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            foreach (Route route in _routes)
            {
                if (!route.Matches(method, segments, out string[] args))
                    continue;
                lock (_sync)
                {
                    ReloadDataIfChanged();
                    ReloadStateIfChanged(false);
                    reply = route.Handle(body, args);
                }
                return 200;
            }
            reply = Status(Ko, "Servizio non trovato: " + method + " " + path);
            return 404;
        }

        sealed class Route
        {
            readonly string _method;
            readonly string[] _pattern;
            public readonly Func<string, string[], object> Handle;

            public Route(string method, string pattern, Func<string, string[], object> handle)
            {
                _method = method;
                _pattern = pattern.Split('/');
                Handle = handle;
            }

            /// <summary>Literal segments match case-insensitively; each "{}" takes one segment as an argument.</summary>
            public bool Matches(string method, string[] segments, out string[] args)
            {
                args = null;
                if (!string.Equals(method, _method, StringComparison.OrdinalIgnoreCase) || segments.Length != _pattern.Length)
                    return false;
                var found = new List<string>();
                for (int i = 0; i < _pattern.Length; i++)
                {
                    if (_pattern[i] == "{}")
                        found.Add(segments[i]);
                    else if (!string.Equals(_pattern[i], segments[i], StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                args = found.ToArray();
                return true;
            }
        }

        // ---------------------------------------------------------------- state file

        /// <summary>
        /// Loads the state file when it changed since this server last read or wrote it, and
        /// forgets the state when the file was deleted (every session token becomes invalid).
        /// </summary>
        void ReloadDataIfChanged()
        {
            DateTime stamp = File.GetLastWriteTimeUtc(DataPath);
            if (stamp == _dataFileStamp)
                return;
            try
            {
                Data = OfficeData.Load(DataPath);
                _dataFileStamp = stamp;
                Log?.Invoke("data file " + DataPath + " changed: read again");
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is InvalidDataException)
            {
                Log?.Invoke("data file " + DataPath + " unreadable, kept the data in memory: " + ex.Message);
            }
        }

        void ReloadStateIfChanged(bool throwOnError)
        {
            if (StatePath == null)
                return;
            if (!File.Exists(StatePath))
            {
                if (_stateFileStamp != null)
                {
                    _state = new OfficeState();
                    _stateFileStamp = null;
                    Log?.Invoke("state file " + StatePath + " deleted: state cleared");
                }
                return;
            }
            DateTime stamp = File.GetLastWriteTimeUtc(StatePath);
            if (stamp == _stateFileStamp)
                return;
            try
            {
                _state = JsonConvert.DeserializeObject<OfficeState>(File.ReadAllText(StatePath), Json) ?? new OfficeState();
                _stateFileStamp = stamp;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                if (throwOnError)
                    throw new InvalidDataException("Cannot read the state file " + StatePath + ": " + ex.Message, ex);
                Log?.Invoke("state file " + StatePath + " unreadable, kept the state in memory: " + ex.Message);
            }
        }

        void SaveState()
        {
            if (StatePath == null)
                return;
            string directory = Path.GetDirectoryName(Path.GetFullPath(StatePath));
            Directory.CreateDirectory(directory);
            string temporary = StatePath + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(_state, Formatting.Indented, Json));
            if (File.Exists(StatePath))
                File.Delete(StatePath);
            File.Move(temporary, StatePath);
            _stateFileStamp = File.GetLastWriteTimeUtc(StatePath);
        }

        // ---------------------------------------------------------------- helpers

        sealed class Reply
        {
            public string Status { get; set; }
            public string Message { get; set; }
        }

        static Reply Status(string status, string message) => new Reply { Status = status, Message = message ?? "" };

        static Reply Done() => Status(Ok, "");

        static Reply Malformed(string error) => Status(Ko, "Richiesta non valida: " + error);

        static DateTime Now => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);

        static DateTime Day(DateTime value) => DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);

        static string Text(string value) => value ?? "";

        static string FirstFilled(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback ?? "" : value;

        static bool TryRead<T>(string body, out T value, out string error) where T : class
        {
            value = null;
            error = null;
            try { value = JsonConvert.DeserializeObject<T>(body ?? "", Json); }
            catch (JsonException ex) { error = ex.Message; return false; }
            if (value == null)
                error = "corpo della richiesta vuoto.";
            return value != null;
        }

        /// <summary>Null when the worker exists and the token is the one issued at their last login; else the failing Auth.</summary>
        Reply CheckSession(AuthBody auth, out OfficeWorker worker)
        {
            worker = Data.FindWorker(auth?.WorkerNumber);
            if (worker == null)
                return Status(InvalidUser, "Utente non valido.");
            if (string.IsNullOrEmpty(auth.Token)
                || !_state.SessionTokens.TryGetValue(worker.WorkerNumber, out string issued)
                || issued != auth.Token)
                return Status(InvalidToken, "Sessione scaduta: effettua di nuovo l'accesso.");
            return null;
        }

        /// <summary>Null when the period segments are two yyyyMMdd dates in order; else the reason.</summary>
        static Reply ReadPeriod(string[] args, out DateTime from, out DateTime to)
        {
            to = default(DateTime);
            bool valid = DateTime.TryParseExact(args[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                       & DateTime.TryParseExact(args[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to);
            if (!valid)
                return Status(Ko, "Date non valide: usa il formato aaaammgg (" + args[0] + ", " + args[1] + ").");
            if (from > to)
                return Status(Ko, "Intervallo di date non valido: la data iniziale è dopo la finale.");
            return null;
        }

        static bool InPeriod(DateTime date, DateTime from, DateTime to) => date.Date >= from && date.Date <= to;

        /// <summary>Null when the site exists and the phase (if any) is one of its phases; else the reason.</summary>
        string CheckPlace(string siteCode, string phaseCode)
        {
            if (string.IsNullOrEmpty(siteCode) || Data.FindSite(siteCode) == null)
                return "Cantiere non trovato: " + Text(siteCode) + ".";
            if (string.IsNullOrEmpty(phaseCode))
                return null;
            OfficeSite phase = Data.FindSite(phaseCode);
            if (phase == null || phaseCode == siteCode || !phaseCode.StartsWith(OfficeData.PhasePrefix(siteCode), StringComparison.Ordinal))
                return "Fase " + phaseCode + " non trovata nel cantiere " + siteCode + ".";
            return null;
        }

        string CheckCost(string costCode)
        {
            if (string.IsNullOrEmpty(costCode) || Data.Costs.Any(c => c.CostCode == costCode))
                return null;
            return "Voce di costo non trovata: " + costCode + ".";
        }

        /// <summary>Decodes the base64 payloads; null when all are readable, else the reason.</summary>
        static string ReadAttachments(List<AttachmentBody> attachments, out List<AttachmentRecord> files)
        {
            files = new List<AttachmentRecord>();
            foreach (AttachmentBody attachment in (attachments ?? new List<AttachmentBody>()).Where(a => a != null))
            {
                if (string.IsNullOrWhiteSpace(attachment.FileName))
                    return "Allegato senza nome del file.";
                byte[] content = null;
                if (attachment.FilePayload != null)
                {
                    try { content = Convert.FromBase64String(attachment.FilePayload); }
                    catch (FormatException) { return "Allegato " + attachment.FileName + ": contenuto non valido."; }
                }
                files.Add(new AttachmentRecord { FileName = attachment.FileName, Content = content });
            }
            return null;
        }

        static object AttachmentNames(List<AttachmentRecord> attachments) =>
            (attachments ?? new List<AttachmentRecord>()).Select(a => new { a.FileName }).ToList();

        // ---------------------------------------------------------------- routes

        object Login(string body, string[] args)
        {
            if (!TryRead(body, out LoginBody login, out string error))
                return new { Auth = Malformed(error) };
            OfficeWorker worker = Data.FindWorker(login.WorkerNumber);
            if (worker == null)
                return new { Auth = Status(Ko, "Utente non trovato.") };
            if (Text(worker.Password) != Text(login.Password))
                return new { Auth = Status(Ko, "Password errata.") };
            string token = Guid.NewGuid().ToString("N");
            _state.SessionTokens[worker.WorkerNumber] = token;
            SaveState();
            return new
            {
                Auth = Done(),
                Worker = new
                {
                    worker.WorkerNumber,
                    Name = Text(worker.Name),
                    Surname = Text(worker.Surname),
                    Position = Text(worker.Position),
                    DailyHours = Text(worker.DailyHours),
                    worker.SiteManagerMode,
                    Token = token,
                },
            };
        }

        object RegisterDevice(string body, string[] args)
        {
            if (!bool.TryParse(args[0], out bool register))
                return Status(Ko, "Valore non valido per la registrazione del dispositivo: " + args[0] + ".");
            if (!TryRead(body, out AuthBody device, out string error))
                return Malformed(error);
            OfficeWorker worker = Data.FindWorker(device.WorkerNumber);
            if (worker == null)
                return Status(InvalidUser, "Utente non valido.");
            if (register)
            {
                if (string.IsNullOrWhiteSpace(device.Token))
                    return Status(Ko, "Token del dispositivo mancante.");
                _state.DeviceTokens[worker.WorkerNumber] = device.Token;
            }
            else
            {
                _state.DeviceTokens.Remove(worker.WorkerNumber);
            }
            SaveState();
            return Done();
        }

        object Logout(string body, string[] args)
        {
            if (!TryRead(body, out AuthBody logout, out string error))
                return Malformed(error);
            OfficeWorker worker = Data.FindWorker(logout.WorkerNumber);
            if (worker == null)
                return Status(InvalidUser, "Utente non valido.");
            _state.Logouts.Add(new LogoutRecord { WorkerNumber = worker.WorkerNumber, DeviceToken = Text(logout.Token), Time = Now });
            _state.DeviceTokens.Remove(worker.WorkerNumber);
            _state.SessionTokens.Remove(worker.WorkerNumber);
            SaveState();
            return Done();
        }

        object AppTables(string body, string[] args)
        {
            Reply failure = TryRead(body, out AuthBody auth, out string error) ? CheckSession(auth, out _) : Malformed(error);
            if (failure != null)
            {
                return new
                {
                    Auth = failure, Options = (object)null, ConstructionSites = None, Costs = None, WorkersCosts = None,
                    Tools = None, KindOfWorks = None, Workers = None, WorkersPlanning = None, ToolsPlanning = None,
                };
            }
            return new
            {
                Auth = Done(),
                Data.Options,
                Data.ConstructionSites,
                Data.Costs,
                Data.WorkersCosts,
                Data.Tools,
                Data.KindOfWorks,
                Workers = Data.Workers.Select(w => new { w.WorkerNumber, Name = Text(w.Name), Surname = Text(w.Surname) }).ToList(),
                WorkersPlanning = Data.WorkersPlanning
                    .Select(p => new { p.WorkerNumber, RegistrationDate = RelativeDate.Resolve(p.RegistrationDate), p.WorkingPhaseCode })
                    .OrderBy(p => p.RegistrationDate).ToList(),
                ToolsPlanning = Data.ToolsPlanning
                    .Select(p => new { p.ToolCode, RegistrationDate = RelativeDate.Resolve(p.RegistrationDate), p.WorkingPhaseCode, p.WorkedHours })
                    .OrderBy(p => p.RegistrationDate).ToList(),
            };
        }

        object Messages(string body, string[] args)
        {
            Reply failure = TryRead(body, out MessagesBody request, out string error) ? CheckSession(request.Auth, out _) : Malformed(error);
            if (failure != null)
                return new { Auth = failure, Messages = None };
            string me = Data.FindWorker(request.Auth.WorkerNumber).WorkerNumber;
            var known = new HashSet<int>(request.MessagesIDs ?? new List<int>());
            var messages = Data.Messages
                .Where(m => m.IsFor(me) && !known.Contains(m.MessageID))
                .Select(m => new
                {
                    m.MessageID,
                    WorkerNumber = me,
                    MessageTitle = Text(m.MessageTitle),
                    MessageDescription = Text(m.MessageDescription),
                    MessageHTML = Text(m.MessageHTML),
                    MessageDate = RelativeDate.Resolve(m.MessageDate),
                    FlagPrivate = m.IsPrivate,
                    FlagRead = _state.IsRead(me, m.MessageID),
                })
                .OrderByDescending(m => m.MessageDate).ThenByDescending(m => m.MessageID).ToList();
            return new { Auth = Done(), Messages = messages };
        }

        object MarkMessageRead(string body, string[] args)
        {
            Reply failure = TryRead(body, out AuthBody auth, out string error) ? CheckSession(auth, out _) : Malformed(error);
            if (failure != null)
                return failure;
            string me = Data.FindWorker(auth.WorkerNumber).WorkerNumber;
            OfficeMessage message = int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                ? Data.Messages.FirstOrDefault(m => m.MessageID == id && m.IsFor(me))
                : null;
            if (message == null)
                return Status(Ko, "Messaggio non trovato.");
            if (!_state.IsRead(me, id))
            {
                _state.ReadMarks.Add(new ReadMark { WorkerNumber = me, MessageID = id, Time = Now });
                SaveState();
            }
            return Done();
        }

        object WorkerHistory(string body, string[] args)
        {
            Reply failure = TryRead(body, out AuthBody auth, out string error) ? CheckSession(auth, out _) : Malformed(error);
            DateTime from = default(DateTime), to = default(DateTime);
            failure = failure ?? ReadPeriod(args, out from, out to);
            if (failure != null)
                return new { Auth = failure, WorkerRegistrations = None, ToolRegistrations = None };
            string me = Data.FindWorker(auth.WorkerNumber).WorkerNumber;
            var workerRows = Data.WorkerRegistrations.Where(r => r.WorkerNumber == me).Select(r => r.ToRecord())
                .Concat(_state.WorkerRegistrations.Where(r => r.Owner == me))
                .Where(r => InPeriod(r.RegistrationDate, from, to))
                .OrderBy(r => r.RegistrationDate).ThenBy(r => r.RegistrationID)
                .Select(r => new
                {
                    WorkerNumber = me,
                    r.ConstructionSiteCode,
                    WorkingPhaseCode = Text(r.WorkingPhaseCode),
                    CostCode = Text(r.CostCode),
                    RegistrationDate = Day(r.RegistrationDate),
                    r.WorkedHours,
                    Notes = Text(r.Notes),
                    UserRegistrationID = (int?)null,
                    r.Kilometres,
                    r.StartTime,
                    r.EndTime,
                    StatusMessage = "",
                    Attachments = AttachmentNames(r.Attachments),
                }).ToList();
            var toolRows = Data.ToolRegistrations.Where(r => r.WorkerNumber == me).Select(r => r.ToRecord())
                .Concat(_state.ToolRegistrations.Where(r => r.Owner == me))
                .Where(r => InPeriod(r.RegistrationDate, from, to))
                .OrderBy(r => r.RegistrationDate).ThenBy(r => r.RegistrationID)
                .Select(r => new
                {
                    WorkerNumber = me,
                    r.ConstructionSiteCode,
                    WorkingPhaseCode = Text(r.WorkingPhaseCode),
                    r.ToolCode,
                    KindOfWorkCode = Text(r.KindOfWorkCode),
                    RegistrationDate = Day(r.RegistrationDate),
                    r.WorkedHours,
                    Notes = Text(r.Notes),
                    UserRegistrationID = (int?)null,
                    StatusMessage = "",
                }).ToList();
            return new { Auth = Done(), WorkerRegistrations = workerRows, ToolRegistrations = toolRows };
        }

        object ManagerHistory(string body, string[] args)
        {
            Reply failure = TryRead(body, out AuthBody auth, out string error) ? CheckSession(auth, out _) : Malformed(error);
            DateTime from = default(DateTime), to = default(DateTime);
            failure = failure ?? ReadPeriod(args, out from, out to);
            if (failure != null)
                return new { Auth = failure, ManagerRegistrations = None };
            string me = Data.FindWorker(auth.WorkerNumber).WorkerNumber;
            var groups = Data.ManagerRegistrations.Where(g => g.RegistrationUser == me).Select(g => g.ToRecord())
                .Concat(_state.ManagerRegistrations.Where(g => g.RegistrationUser == me))
                .Where(g => InPeriod(g.RegistrationDate, from, to))
                .OrderBy(g => g.RegistrationDate).ThenBy(g => g.RegistrationID)
                .Select(g => new
                {
                    WorkerRegistration = new
                    {
                        RegistrationDate = Day(g.RegistrationDate),
                        g.ConstructionSiteCode,
                        WorkingPhaseCode = Text(g.WorkingPhaseCode),
                        CostCode = Text(g.CostCode),
                        Notes = Text(g.Notes),
                        g.StartTime,
                        g.EndTime,
                        Attachments = AttachmentNames(g.Attachments),
                        RegistrationUser = me,
                    },
                    Workers = (g.Workers ?? new List<CrewHours>()).Select(c => new
                    {
                        c.WorkerNumber,
                        Name = FirstFilled(c.Name, Data.FindWorker(c.WorkerNumber)?.Name),
                        Surname = FirstFilled(c.Surname, Data.FindWorker(c.WorkerNumber)?.Surname),
                        c.WorkedHours,
                        c.Kilometres,
                    }).ToList(),
                    Tools = (g.Tools ?? new List<ToolHours>()).Select(t => new
                    {
                        t.ToolCode,
                        ToolDescription = FirstFilled(t.ToolDescription, Data.FindTool(t.ToolCode)?.ToolDescription),
                        t.WorkedHours,
                    }).ToList(),
                }).ToList();
            return new { Auth = Done(), ManagerRegistrations = groups };
        }

        object UploadWorkerRegistration(string body, string[] args)
        {
            if (!TryRead(body, out WorkerUploadBody upload, out string error))
                return Malformed(error);
            Reply failure = CheckSession(upload.Auth, out OfficeWorker worker);
            if (failure != null)
                return failure;
            List<AttachmentRecord> files = null;
            string reason = (upload.RegistrationDate == default(DateTime) ? "Data della registrazione mancante." : null)
                ?? CheckPlace(upload.ConstructionSiteCode, upload.WorkingPhaseCode)
                ?? CheckCost(upload.CostCode)
                ?? (upload.WorkedHours <= 0 ? "Le ore lavorate devono essere maggiori di zero." : null)
                ?? ReadAttachments(upload.Attachments, out files);
            if (reason != null)
                return Status(Ko, reason);
            _state.WorkerRegistrations.Add(new WorkerRegistrationRecord
            {
                RegistrationID = ++_state.LastRegistrationID,
                Owner = worker.WorkerNumber,
                WorkerNumber = upload.WorkerNumber,
                RegistrationDate = Day(upload.RegistrationDate),
                ConstructionSiteCode = upload.ConstructionSiteCode,
                WorkingPhaseCode = upload.WorkingPhaseCode,
                CostCode = upload.CostCode,
                WorkedHours = upload.WorkedHours,
                Notes = upload.Notes,
                Kilometres = upload.Kilometres,
                StartTime = upload.StartTime,
                EndTime = upload.EndTime,
                Attachments = files,
                ReceivedAt = Now,
            });
            SaveState();
            return Done();
        }

        object UploadToolRegistration(string body, string[] args)
        {
            if (!TryRead(body, out ToolUploadBody upload, out string error))
                return Malformed(error);
            Reply failure = CheckSession(upload.Auth, out OfficeWorker worker);
            if (failure != null)
                return failure;
            string reason = (upload.RegistrationDate == default(DateTime) ? "Data della registrazione mancante." : null)
                ?? CheckPlace(upload.ConstructionSiteCode, upload.WorkingPhaseCode)
                ?? (Data.FindTool(upload.ToolCode) == null ? "Mezzo non trovato: " + Text(upload.ToolCode) + "." : null)
                ?? (string.IsNullOrEmpty(upload.KindOfWorkCode) || Data.KindOfWorks.Any(k => k.KindOfWorkCode == upload.KindOfWorkCode)
                    ? null : "Tipo di lavorazione non trovato: " + upload.KindOfWorkCode + ".")
                ?? (upload.WorkedHours <= 0 ? "Le ore del mezzo devono essere maggiori di zero." : null);
            if (reason != null)
                return Status(Ko, reason);
            _state.ToolRegistrations.Add(new ToolRegistrationRecord
            {
                RegistrationID = ++_state.LastRegistrationID,
                Owner = worker.WorkerNumber,
                WorkerNumber = upload.WorkerNumber,
                RegistrationDate = Day(upload.RegistrationDate),
                ConstructionSiteCode = upload.ConstructionSiteCode,
                WorkingPhaseCode = upload.WorkingPhaseCode,
                ToolCode = upload.ToolCode,
                KindOfWorkCode = upload.KindOfWorkCode,
                WorkedHours = upload.WorkedHours,
                Notes = upload.Notes,
                ReceivedAt = Now,
            });
            SaveState();
            return Done();
        }

        object UploadManagerRegistration(string body, string[] args)
        {
            if (!TryRead(body, out ManagerUploadBody upload, out string error))
                return Malformed(error);
            Reply failure = CheckSession(upload.Auth, out OfficeWorker manager);
            if (failure != null)
                return failure;
            if (!manager.SiteManagerMode)
                return Status(Ko, "Utente non abilitato alle registrazioni del capocantiere.");
            WorkerUploadBody group = upload.WorkerRegistration;
            List<CrewHours> crew = (upload.Workers ?? new List<CrewHours>()).Where(c => c != null).ToList();
            List<ToolHours> tools = (upload.Tools ?? new List<ToolHours>()).Where(t => t != null).ToList();
            List<AttachmentRecord> files = null;
            string reason = group == null ? "Registrazione mancante." : null;
            reason = reason
                ?? (group.RegistrationDate == default(DateTime) ? "Data della registrazione mancante." : null)
                ?? CheckPlace(group.ConstructionSiteCode, group.WorkingPhaseCode)
                ?? CheckCost(group.CostCode)
                ?? (crew.Count == 0 ? "Nessun operaio nella registrazione." : null)
                ?? crew.Where(c => Data.FindWorker(c.WorkerNumber) == null).Select(c => "Operaio non trovato: " + Text(c.WorkerNumber) + ".").FirstOrDefault()
                ?? crew.Where(c => c.WorkedHours < 0).Select(c => "Ore non valide per l'operaio " + c.WorkerNumber + ".").FirstOrDefault()
                ?? tools.Where(t => Data.FindTool(t.ToolCode) == null).Select(t => "Mezzo non trovato: " + Text(t.ToolCode) + ".").FirstOrDefault()
                ?? ReadAttachments(group.Attachments, out files);
            if (reason != null)
                return Status(Ko, reason);
            _state.ManagerRegistrations.Add(new ManagerRegistrationRecord
            {
                RegistrationID = ++_state.LastRegistrationID,
                RegistrationUser = manager.WorkerNumber,
                RegistrationDate = Day(group.RegistrationDate),
                ConstructionSiteCode = group.ConstructionSiteCode,
                WorkingPhaseCode = group.WorkingPhaseCode,
                CostCode = group.CostCode,
                Notes = group.Notes,
                StartTime = group.StartTime,
                EndTime = group.EndTime,
                Attachments = files,
                Workers = crew.Select(c => new CrewHours
                {
                    WorkerNumber = Data.FindWorker(c.WorkerNumber).WorkerNumber,
                    Name = FirstFilled(c.Name, Data.FindWorker(c.WorkerNumber).Name),
                    Surname = FirstFilled(c.Surname, Data.FindWorker(c.WorkerNumber).Surname),
                    WorkedHours = c.WorkedHours,
                    Kilometres = c.Kilometres,
                }).ToList(),
                Tools = tools.Select(t => new ToolHours
                {
                    ToolCode = t.ToolCode,
                    ToolDescription = FirstFilled(t.ToolDescription, Data.FindTool(t.ToolCode).ToolDescription),
                    WorkedHours = t.WorkedHours,
                }).ToList(),
                ReceivedAt = Now,
            });
            SaveState();
            return Done();
        }

        // ---------------------------------------------------------------- request bodies (as the app sends them)

        sealed class AuthBody
        {
            public string WorkerNumber { get; set; }
            public string Token { get; set; }
        }

        sealed class LoginBody
        {
            public string WorkerNumber { get; set; }
            public string Password { get; set; }
        }

        sealed class MessagesBody
        {
            public AuthBody Auth { get; set; }
            public List<int> MessagesIDs { get; set; }
        }

        sealed class AttachmentBody
        {
            public int AttachmentID { get; set; }
            public int RegistrationID { get; set; }
            public string FileName { get; set; }
            public string FilePayload { get; set; }
        }

        sealed class WorkerUploadBody
        {
            public AuthBody Auth { get; set; }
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
            public List<AttachmentBody> Attachments { get; set; }
        }

        sealed class ToolUploadBody
        {
            public AuthBody Auth { get; set; }
            public string WorkerNumber { get; set; }
            public DateTime RegistrationDate { get; set; }
            public string ConstructionSiteCode { get; set; }
            public string WorkingPhaseCode { get; set; }
            public string KindOfWorkCode { get; set; }
            public string ToolCode { get; set; }
            public decimal WorkedHours { get; set; }
            public string Notes { get; set; }
        }

        sealed class ManagerUploadBody
        {
            public AuthBody Auth { get; set; }
            public WorkerUploadBody WorkerRegistration { get; set; }
            public List<CrewHours> Workers { get; set; }
            public List<ToolHours> Tools { get; set; }
        }
    }

    public static class Program
    {
        const string Usage = "usage: Server.exe [--port 5080] [--data data.json] [--state state.json]";

        public static int Main(string[] args)
        {
            int port = 5080;
            string dataPath = null, statePath = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, out port): i++; break;
                    case "--data" when value != null: dataPath = value; i++; break;
                    case "--state" when value != null: statePath = value; i++; break;
                    case "-h":
                    case "--help": Console.WriteLine(Usage); return 0;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            if (dataPath == null)
                dataPath = File.Exists("data.json") ? "data.json" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

            var server = new OfficeServer(dataPath, statePath);
            server.Start(port);
            Console.WriteLine("Office stand-in listening on " + server.BaseUrl + " (data " + Path.GetFullPath(dataPath)
                              + ", state " + (statePath == null ? "in memory" : Path.GetFullPath(statePath)) + ")");
            server.Log = line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            if (StdinCanClose())
            {
                new Thread(() =>
                {
                    try { while (Console.In.ReadLine() != null) { } } catch (IOException) { }
                    stop.Set();
                }) { IsBackground = true }.Start();
            }
            stop.WaitOne();
            server.Stop();
            return 0;
        }

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr readlink(string path, byte[] buffer, UIntPtr size);

        /// <summary>
        /// True when stdin is a pipe or a terminal, whose end means the caller is gone. Not for
        /// /dev/null or a closed stdin (a background job, CI), where the server runs until killed.
        /// </summary>
        static bool StdinCanClose()
        {
            try
            {
                var buffer = new byte[256];
                long length = readlink("/proc/self/fd/0", buffer, (UIntPtr)buffer.Length).ToInt64();
                if (length <= 0)
                    return false;
                string target = Encoding.UTF8.GetString(buffer, 0, (int)length);
                return target.StartsWith("pipe:", StringComparison.Ordinal) || target.StartsWith("/dev/pts/", StringComparison.Ordinal)
                       || target.StartsWith("/dev/tty", StringComparison.Ordinal);
            }
            catch (Exception) // not Linux: fall back to "a terminal is attached"
            {
                return !Console.IsInputRedirected;
            }
        }
    }
}
