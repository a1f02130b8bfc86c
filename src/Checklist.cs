/*
 * Keeps a reminder checklist: rules describe tasks, and Engine.Ensure expands each non-archived
 * rule into Occurrence records whose ids are built from the rule, so running it again finds the
 * same records instead of duplicating them. Act applies user actions to one occurrence, and
 * NextFire and Ready decide when it rings, inside the rule's allowed daily window. Store loads an
 * Envelope from JSON; Change runs a mutation, then Ensure, then Save, and restores the in-memory
 * data from a snapshot if any step throws. Times are Unix milliseconds, converted to local time
 * for day and minute arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Torlenor
{
    public class Rule
    {
        public string id = "", title = "", note = "", repeat = "once", ringtone = "alarm";
        public long firstDue;
        /// <summary>
        /// timeMinutes, windowStart and windowEnd count minutes from local midnight; a windowStart
        /// greater than windowEnd means the window wraps past midnight (see Allowed).
        /// intervalMinutes is the spacing between repeat rings.
        /// </summary>
        public int timeMinutes = 540, intervalMinutes = 30, windowStart = 0, windowEnd = 1440, ringSeconds = 15, leadDays = 14, departureOffset = 0, everyDays = 1, revision;
        public bool sound = true, archived;
        /// <summary>
        /// Weekdays run 1 to 7, Monday to Sunday, matching the mapping in Ensure.
        /// </summary>
        public List<int> weekdays = new List<int> { 1 };
        public List<string> holidayIds = new List<string> { "spring", "labour", "national" };
        public bool quantityEnabled, returnTrip;
        public double quantityRefill;
        public string quantityId = "", quantityUnit = "个";
        public double quantityPerDone = 1;
    }
    public class Occurrence
    {
        /// <summary>
        /// status is one of pending, done, skipped or cancelled; due is the scheduled time, next is
        /// when it may first ring after window shifting, snoozing or resuming.
        /// </summary>
        public string id = "", ruleId = "", title = "", status = "pending", detail = "";
        public long due, next;
        public bool paused;
        public int revision;
    }
    public class History
    {
        public string id = "", title = "", action = "", quantityId = "", quantityKind = "", quantityInstance = "";
        public long at;
        public double quantityDelta;
        public int quantitySequence;
    }
    public class Holiday { public string id = "", name = "", start = "", end = ""; }
    public class Calendar { public int year; public string source = ""; public List<Holiday> holidays = new List<Holiday>(); }
    public class Document { public int version = 3; public List<Rule> rules = new List<Rule>(); public List<Occurrence> instances = new List<Occurrence>(); public List<History> history = new List<History>(); public List<Calendar> calendars = new List<Calendar>(); }
    public class Envelope { public Document state = new Document(), basis = new Document(); public Dictionary<string, long> delivered = new Dictionary<string, long>(); }
    public class Store
    {
        /// <summary>
        /// Raises the serializer's length limit so large documents can still be read and written.
        /// </summary>
        public static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        public readonly string path;
        public Envelope data;
        public Store(string file)
        {
            path = file;
            // A missing file yields a fresh Envelope whose default version 3 passes the check
            // below.
            data = File.Exists(file) ? Json.Deserialize<Envelope>(File.ReadAllText(file)) : new Envelope();
            if (data == null || data.state.version != 3) throw new Exception("本机数据格式无效，原文件已保留");
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(data), new UTF8Encoding(false));
            // Writing to a temporary file first means a failed write leaves the old file intact;
            // File.Replace swaps it in and keeps the previous contents as .bak.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
        }
        public void Change(Action<Document> change)
        {
            // Snapshot of the whole envelope. On failure data becomes a newly deserialized copy,
            // so objects a caller held from before no longer belong to the store.
            var backup = Json.Serialize(data);
            try { change(data.state); Engine.Ensure(data.state, Engine.Now()); Save(); }
            catch { data = Json.Deserialize<Envelope>(backup); throw; }
        }
    }
    public static class Engine
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static long Now() { return Stamp(DateTime.Now); }
        public static long Stamp(DateTime d) { return (long)(d.ToUniversalTime() - Epoch).TotalMilliseconds; }
        public static DateTime Date(long n) { return Epoch.AddMilliseconds(n).ToLocalTime(); }
        /// <summary>
        /// Adds calendar days in local time, so the local clock time survives daylight-saving
        /// changes.
        /// </summary>
        public static long Days(long n, int days) { return Stamp(Date(n).AddDays(days)); }
        /// <summary>
        /// Local midnight of n's day plus the given minutes.
        /// </summary>
        public static long At(long n, int minutes) { var d = Date(n); return Stamp(d.Date.AddMinutes(minutes)); }
        public static string Id() { return Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Returns n if its local minute lies in the window, otherwise the next window start. With
        /// window 480–1320, n at 23:10 gives today's 08:00, which is earlier, so tomorrow 08:00;
        /// with wrapping window 1320–360, n at 12:00 gives today's 22:00.
        /// </summary>
        public static long Allowed(long n, Rule r)
        {
            var d = Date(n);
            var m = d.Hour * 60 + d.Minute;
            var inside = r.windowStart < r.windowEnd ? m >= r.windowStart && m < r.windowEnd : m >= r.windowStart || m < r.windowEnd;
            if (inside) return n;
            var t = At(n, r.windowStart);
            return t > n ? t : Days(t, 1);
        }
        public static List<Occurrence> Ready(Document d, long now)
        {
            // First requires each occurrence's ruleId to match a rule, which ValidateDocument
            // checks.
            return d.instances.Where(o => o.status == "pending" && !o.paused && o.next <= now).Where(o => { var r = d.rules.First(t => t.id == o.ruleId); return !r.archived && Allowed(now, r) == now; }).OrderBy(o => o.next).ToList();
        }
        public static long RingAt(Occurrence o, Rule r, long now)
        {
            // Latest ring boundary at or before now on a grid of intervalMinutes starting at next:
            // next 10:00, interval 30, now 11:10 gives 70/30 = 2 steps, so 11:00.
            return o.next + ((now - o.next) / (r.intervalMinutes * 60000L)) * (r.intervalMinutes * 60000L);
        }
        /// <summary>
        /// Returns 0 for no further ring. Once next has passed, it rings now if the latest boundary
        /// has not yet been delivered, else at the following boundary: delivered 11:00, ring 11:00,
        /// interval 30 gives 11:30, shifted into the window.
        /// </summary>
        public static long NextFire(Occurrence o, Rule r, long delivered, long now)
        {
            if (o.status != "pending" || o.paused || r.archived) return 0;
            if (o.next > now) return Allowed(o.next, r);
            var ring = RingAt(o, r, now);
            return Allowed(delivered < ring ? now : ring + r.intervalMinutes * 60000L, r);
        }
        public static string NextReminderText(Occurrence o, Rule r, long delivered, long now)
        {
            if (o.status != "pending" || r.archived) return o.status == "done" ? "无（已完成）" : "无（已结束）";
            if (o.paused) return "已暂停";
            var at = NextFire(o, r, delivered, now);
            return Date(at).ToString("yyyy-MM-dd HH:mm") + (at <= now ? "（即将提醒）" : "");
        }
        public static string AfterId(Rule r, Occurrence o)
        {
            var prefix = r.id + ":after:";
            // The first occurrence's id lacks the prefix, so step stays 0 and the follow-ups
            // become :after:1, :after:2 and so on; an unparsable suffix also restarts at 1.
            var step = 0; if (o.id.StartsWith(prefix)) int.TryParse(o.id.Substring(prefix.Length), out step);
            return prefix + (step + 1);
        }
        public static void Add(Document d, Rule r, long at, string id, string detail = "")
        {
            var o = d.instances.FirstOrDefault(t => t.id == id);
            // An existing id is updated only while pending and only if due changed, so finished
            // occurrences are never revived and repeat calls are harmless.
            if (o != null) { if (o.status == "pending" && o.due != at) { o.due = at; o.next = Allowed(at, r); o.detail = detail; o.revision += 1; } return; }
            d.instances.Add(new Occurrence { id = id, ruleId = r.id, title = r.title, due = at, next = Allowed(at, r), detail = detail });
        }
        public static void Ensure(Document d, long now)
        {
            var limit = Days(now, 90);
            foreach (var r in d.rules.Where(t => !t.archived))
            {
                // Once and after rules get only their first occurrence here, and only if the rule
                // has none; later after occurrences come from Act.
                if (r.repeat == "once" || r.repeat == "after") { if (!d.instances.Any(o => o.ruleId == r.id)) Add(d, r, r.firstDue, r.id + ":" + r.firstDue); }
                else if (r.repeat == "holiday")
                {
                    foreach (var c in d.calendars)
                        foreach (var h in c.holidays.Where(h => r.holidayIds.Contains(h.id)))
                            for (var trip = 0; trip < (r.returnTrip ? 2 : 1); trip++)
                            {
                                // Trip 0 uses the holiday start, trip 1 (only with returnTrip) its
                                // end; the parsed date is taken as local midnight and shifted by
                                // departureOffset days.
                                var travel = Days(Stamp(DateTime.ParseExact(trip == 0 ? h.start : h.end, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), r.departureOffset);
                                var key = r.id + ":holiday:" + c.year + ":" + h.id + ":" + trip;
                                // Start date D, offset -1, leadDays 14 gives a due at timeMinutes
                                // on D-15.
                                var due = At(Days(travel, -r.leadDays), r.timeMinutes);
                                var existing = d.instances.FirstOrDefault(o => o.id == key);
                                // Creates only future dues and reschedules only pending ones still
                                // in the future, so a changed calendar never moves a ring that has
                                // passed or been acted on.
                                if (due >= r.firstDue && (existing == null && due >= now || existing != null && existing.due > now && existing.status == "pending")) Add(d, r, due, key, h.name + (trip == 0 ? "出发" : "返程") + " " + Date(travel).ToString("yyyy-MM-dd") + " · 提前 " + r.leadDays + " 天");
                            }
                }
                else
                {
                    var steps = 0;
                    // Walks from firstDue each time, including steps before now, relying on Add to
                    // skip ids that exist; weekly steps one day and filters, and the 20000-step
                    // cap bounds the loop.
                    for (var cur = r.firstDue; cur <= limit && steps++ < 20000; cur = Days(cur, r.repeat == "days" ? r.everyDays : 1))
                    {
                        // DayOfWeek gives Sunday as 0; mapping it to 7 matches the 1–7 weekday
                        // range.
                        var weekday = (int)Date(cur).DayOfWeek; if (weekday == 0) weekday = 7;
                        if (r.repeat != "weekly" || r.weekdays.Contains(weekday)) Add(d, r, cur, r.id + ":" + cur);
                    }
                }
            }
        }
        public static void Log(Document d, string title, string action, long now)
        {
            // Newest entries go first.
            d.history.Insert(0, new History { id = Id(), title = title, action = action, at = now });
        }
        public static void Act(Document d, string id, string action, long now, int minutes = 0)
        {
            // Zero is accepted and means the rule's own interval.
            if (action == "snooze" && (minutes < 0 || minutes > 10080)) throw new Exception("推迟时间须为 1—10080 分钟");
            var o = d.instances.First(x => x.id == id);
            // Unknown ids throw from First; acting on an occurrence that is no longer pending does
            // nothing.
            if (o.status != "pending") return;
            var r = d.rules.First(x => x.id == o.ruleId);
            if (action == "done" || action == "skip")
            {
                if (action == "done") Quantity.Complete(d, o, r, now);
                o.status = action == "done" ? "done" : "skipped";
                // The next after occurrence counts everyDays from the completion time, not from
                // the old due.
                if (action == "done" && r.repeat == "after") Add(d, r, Days(now, r.everyDays), AfterId(r, o));
            }
            else if (action == "snooze") { o.next = Allowed(now + (minutes == 0 ? r.intervalMinutes : minutes) * 60000L, r); o.paused = false; o.revision += 1; }
            else if (action == "pause") { o.paused = !o.paused; if (!o.paused) o.next = Allowed(now + 5000, r); o.revision += 1; }
            else throw new Exception("未知操作");
            if (action == "done" && r.quantityEnabled && r.repeat == "after") Quantity.Reconcile(d);
            // A done action on a quantity-enabled rule adds no entry here.
            if (action != "done" || !r.quantityEnabled) Log(d, o.title, action == "done" ? "已完成" : action == "skip" ? "跳过本次" : action == "snooze" ? "推迟至 " + Date(o.next).ToString("MM-dd HH:mm") : o.paused ? "暂停本次" : "恢复提醒", now);
        }
        public static void Archive(Document d, string ruleId)
        {
            var r = d.rules.First(x => x.id == ruleId);
            r.archived = true;
            // Cancelling pending occurrences stops them ringing; done and skipped records and
            // history stay.
            foreach (var o in d.instances.Where(x => x.ruleId == ruleId && x.status == "pending")) o.status = "cancelled";
        }
        /// <summary>
        /// Tones and ToneNames, and likewise HolidayIds and HolidayNames, are matched by index.
        /// </summary>
        public static readonly string[] Tones = { "chime", "pulse", "bells", "alarm", "telephone", "digital", "urgent", "doorbell", "kenney_confirm", "kenney_alert" };
        public static readonly string[] ToneNames = { "清亮提示", "节奏滴答", "柔和钟声", "电子闹钟", "经典电话铃", "数字蜂鸣", "急促提醒", "双音门铃", "开源清脆提示", "开源警示音" };
        public static readonly string[] HolidayIds = { "newyear", "spring", "qingming", "labour", "dragon", "midautumn", "national" };
        public static readonly string[] HolidayNames = { "元旦", "春节", "清明", "劳动节", "端午", "中秋", "国庆" };
        public static void Validate(Rule r)
        {
            Quantity.Validate(r);
            // intervalMinutes of at least 5 keeps RingAt's divisor nonzero; equal window ends are
            // refused because Allowed's wrap test would then count every minute as inside.
            // Quantity.Validate runs first, so its errors come first.
            if (string.IsNullOrWhiteSpace(r.title) || r.title.Length > 100 || r.note == null || r.note.Length > 2000 || r.firstDue <= 0 || r.firstDue > 4102444800000 || r.intervalMinutes < 5 || r.intervalMinutes > 1440 || r.ringSeconds < 5 || r.ringSeconds > 60 || !Tones.Contains(r.ringtone) || r.everyDays < 1 || r.everyDays > 365 || !new[] { "once", "daily", "weekly", "days", "after", "holiday" }.Contains(r.repeat) || r.windowStart < 0 || r.windowStart > 1439 || r.windowEnd < 1 || r.windowEnd > 1440 || r.windowStart == r.windowEnd || r.weekdays == null || r.weekdays.Count < 1 || r.weekdays.Any(n => n < 1 || n > 7) || r.holidayIds == null || r.holidayIds.Any(id => !HolidayIds.Contains(id)) || r.leadDays < 0 || r.leadDays > 365 || Math.Abs((long)r.departureOffset) > 60 || r.timeMinutes < 0 || r.timeMinutes > 1439 || (r.repeat == "holiday" && r.holidayIds.Count == 0)) throw new Exception("请检查标题、时间、铃声时长、提醒时段和重复规则");
        }
        public static void ValidateCalendar(Calendar c)
        {
            if (c == null || c.year < 2020 || c.year > 2100 || string.IsNullOrWhiteSpace(c.source) || c.holidays == null || c.holidays.Count < 1 || c.holidays.Count > HolidayIds.Length) throw new Exception("假期文件需要 year、source 和 holidays");
            var seen = new HashSet<string>();
            foreach (var h in c.holidays)
            {
                // ParseExact throws on any date not in yyyy-MM-dd form.
                var start = DateTime.ParseExact(h.start, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var end = DateTime.ParseExact(h.end, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Each id must be known and used once, and both dates must fall in the calendar's
                // year with a span of at most 20 days.
                if (!HolidayIds.Contains(h.id) || !seen.Add(h.id) || string.IsNullOrWhiteSpace(h.name) || start.Year != c.year || end.Year != c.year || end < start || (end - start).Days > 20) throw new Exception("假期日期或标识无效");
            }
        }
        public static void ValidateDocument(Document d)
        {
            if (d == null || d.version != 3 || d.rules == null || d.instances == null || d.history == null || d.calendars == null || d.rules.Count > 5000 || d.instances.Count > 20000 || d.history.Count > 10000) throw new Exception("任务备份格式或数量无效");
            foreach (var r in d.rules) Validate(r);
            var ids = new HashSet<string>(d.rules.Select(r => r.id));
            // Rule ids must be unique and non-empty, occurrence ids unique, and every occurrence
            // must reference an existing rule, which Ready, Act and NextFire rely on.
            if (ids.Count != d.rules.Count || ids.Contains("") || d.instances.Select(o => o.id).Distinct().Count() != d.instances.Count || d.instances.Any(o => !ids.Contains(o.ruleId) || string.IsNullOrEmpty(o.id) || o.due <= 0 || o.next < 0 || !new[] { "pending", "done", "skipped", "cancelled" }.Contains(o.status))) throw new Exception("任务标识或状态无效");
            foreach (var c in d.calendars) ValidateCalendar(c);
        }
    }
}
