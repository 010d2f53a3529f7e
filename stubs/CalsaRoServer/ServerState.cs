// Stand-in for the checklist server's store: users, stores, published checklists, live runs,
// photos and push devices, seeded from data/seed.json and the questionnaire XML files beside it,
// then kept in memory. Every answer is computed from this state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms;

namespace CalsaRoServer
{
    public class SeedUser { public string Password { get; set; } public User User { get; set; } }
    public class SeedReading { public int MinutesAgo { get; set; } public string Value { get; set; } }
    public class SeedAsset { public int StoreId { get; set; } public Asset Asset { get; set; } public List<SeedReading> Readings { get; set; } }

    /// <summary>A questionnaire template; with StoreIds it is published there as a candidate.</summary>
    public class SeedChecklist
    {
        public int TemplateId { get; set; }
        public Guid PublishedId { get; set; }
        public string File { get; set; }
        public List<int> StoreIds { get; set; } = new List<int>();
        public Guid ModuleId { get; set; }
        public Guid? CategoryId { get; set; }
        public bool CanCancel { get; set; } = true;
        /// <summary>Published as a follow-up (1) or a retest (2) of another checklist; 0 when neither.</summary>
        public int FollowUpType { get; set; }
        public DateTime DatePublishedUtc { get; set; }
        public string Xml;
        public string Name;
        public string Language;
        /// <summary>Its category in the module, with the module as the parent.</summary>
        public CandidateCategory Category;
        /// <summary>Runs allowed per store day and user (its Recurring rule; once without one); -1 is unlimited.</summary>
        public int RecurCount;
        /// <summary>Its questionnaire carries a publishing policy, so the app may cache it offline.</summary>
        public bool Offline;
    }

    public class Seed
    {
        public string AppVersion { get; set; }
        public Dictionary<string, AppConfig> Groups { get; set; }
        public List<SeedUser> Users { get; set; }
        public List<Store> Stores { get; set; }
        public List<TemplateCategory> Modules { get; set; }
        public List<SeedChecklist> Checklists { get; set; }
        public List<WebLink> WebLinks { get; set; }
        public List<SeedAsset> Assets { get; set; }
    }

    /// <summary>One live (started) checklist.</summary>
    public class Run
    {
        public Guid LiveId, PublishedId, UserGuid;
        public int UserId, StoreId, Progress;
        public string Name, Xml, Status = "started";
        public DateTime LiveDateUtc;
        public DateTime? FinishedUtc;
        public Guid? ParentLiveId;
    }

    public class ServerState
    {
        public const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
        public readonly object Lock = new object();
        public readonly ZipHelper Zip = new ZipHelper();
        public Seed Seed;
        public readonly List<Run> Runs = new List<Run>();
        public readonly Dictionary<string, int> Keys = new Dictionary<string, int>();
        public readonly Dictionary<(Guid, Guid, Guid), (string ContentType, byte[] Data)> Photos = new Dictionary<(Guid, Guid, Guid), (string, byte[])>();
        public readonly Dictionary<string, PushDeviceRegisterRequest> Devices = new Dictionary<string, PushDeviceRegisterRequest>();
        public readonly Dictionary<Guid, List<AssetProperty>> AssetHistory = new Dictionary<Guid, List<AssetProperty>>();

        public static ServerState Load(string folder)
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var state = new ServerState { Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(folder, "seed.json")), opts) };
            foreach (var c in state.Seed.Checklists)
            {
                var doc = XDocument.Parse(File.ReadAllText(Path.Combine(folder, c.File)));
                var q = doc.Root.Element("Questionare");
                c.Name = (string)q.Attribute("Name");
                c.Language = (string)q.Attribute("Lang") ?? "en";
                c.Offline = q.Element("Publishing") != null;
                var recurring = q.Element("Publishing")?.Element("Rules")?.Element("Recurring");
                c.RecurCount = recurring == null ? 1 : (int)recurring.Attribute("RecurType") == 1 ? (int)recurring.Attribute("RecurCount") : -1;
                c.Xml = ToXml(doc);
                var module = state.Seed.Modules.Single(m => m.Id == c.ModuleId);
                c.Category = Category(module.ChildCategories.Single(k => k.Id == c.CategoryId), Category(module, null));
            }
            var now = DateTime.UtcNow;
            foreach (var a in state.Seed.Assets)
            {
                var history = a.Readings.OrderByDescending(r => r.MinutesAgo).Select(r => new AssetProperty
                {
                    PropertyType = "temperature", Value = r.Value, LastChangedUtc = now.AddMinutes(-r.MinutesAgo)
                }).ToList();
                state.AssetHistory[a.Asset.Id] = history;
                a.Asset.Properties = history.Skip(history.Count - 1).ToList();
            }
            return state;
        }

        static CandidateCategory Category(TemplateCategory t, CandidateCategory parent) => new CandidateCategory
        {
            Name = t.Name, Description = "", Sequence = t.Sequence, ForeColor = t.ForeColor, BackColor = t.BackColor, Parent = parent
        };

        /// <summary>One line, no whitespace between tags, starting with the declaration the app's writer uses.</summary>
        public static string ToXml(XDocument doc) => XmlDeclaration + doc.Root.ToString(SaveOptions.DisableFormatting);

        /// <summary>Undoes ZipString as often as it was applied (the app may zip already zipped data).</summary>
        public string Unzip(string data)
        {
            for (int i = 0; i < 3 && !data.TrimStart().StartsWith("<"); i++)
                data = Zip.UnzipString(data);
            return data;
        }

        /// <summary>By the user's id or, as the app sends it with a save or finish, its UserGuid.</summary>
        public SeedUser FindUser(string key) =>
            Seed.Users.FirstOrDefault(u => int.TryParse(key, out var id) ? u.User.Id == id : Guid.TryParse(key, out var g) && u.User.UserGuid == g);

        public SeedUser CheckPassword(string username, string password) =>
            Seed.Users.FirstOrDefault(u => string.Equals(u.User.Username, username, StringComparison.OrdinalIgnoreCase) && u.Password == password);

        public string NewKey(int userId)
        {
            var key = Guid.NewGuid().ToString("N");
            Keys[key] = userId;
            return key;
        }

        public Store FindStore(int id) => Seed.Stores.FirstOrDefault(s => s.Id == id);

        public SeedChecklist FindChecklist(Guid publishedId) => Seed.Checklists.FirstOrDefault(c => c.PublishedId == publishedId);

        public List<Store> StoresOf(User user) => Seed.Stores.Where(s => user.StoreIds.Contains(s.Id)).ToList();

        /// <summary>Start and end (UTC) of the store's current day, the window a checklist recurs in.</summary>
        public (DateTime Start, DateTime End) StoreDay(Store store)
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(store.TimeZone);
            var day = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
            return (TimeZoneInfo.ConvertTimeToUtc(day, tz), TimeZoneInfo.ConvertTimeToUtc(day.AddDays(1), tz));
        }

        /// <summary>Runs left today for the user, -1 when unlimited.</summary>
        public int RecurRemain(SeedChecklist c, int userId, Store store)
        {
            if (c.RecurCount < 0) return -1;
            var start = StoreDay(store).Start;
            return Math.Max(0, c.RecurCount - Runs.Count(r => r.PublishedId == c.PublishedId && r.StoreId == store.Id && r.UserId == userId
                                                              && r.Status == "finished" && r.FinishedUtc >= start));
        }

        public IEnumerable<SeedChecklist> PublishedAt(User user, Store store) =>
            user.StoreIds.Contains(store.Id) ? Seed.Checklists.Where(c => c.StoreIds.Contains(store.Id)) : Enumerable.Empty<SeedChecklist>();

        public Run OpenRun(Guid publishedId, int userId, int storeId) =>
            Runs.FirstOrDefault(r => r.PublishedId == publishedId && r.UserId == userId && r.StoreId == storeId && r.ParentLiveId == null && r.Status == "started");

        public LiveCandidatesResponse Candidates(User user, Store store)
        {
            var resp = new LiveCandidatesResponse { Candidates = new List<ChecklistCandidate>(), Modules = Seed.Modules, OtherChecklists = new List<ChecklistStartedByOtherUser>() };
            var end = StoreDay(store).End;
            foreach (var c in PublishedAt(user, store))
            {
                var run = OpenRun(c.PublishedId, user.Id, store.Id);
                var remain = RecurRemain(c, user.Id, store);
                if (run != null || remain != 0)
                    resp.Candidates.Add(new ChecklistCandidate
                    {
                        PublishedId = c.PublishedId, Name = c.Name, DatePublishedUtc = c.DatePublishedUtc, LiveId = run?.LiveId, LiveDateUtc = run?.LiveDateUtc,
                        ScheduleEndDateUtc = end, Progress = run?.Progress ?? 0, RecurRemain = remain, CanCancel = c.CanCancel, FollowUpType = c.FollowUpType,
                        ModuleId = c.ModuleId, CategoryId = c.CategoryId, Category = c.Category
                    });
                foreach (var other in Runs.Where(r => r.PublishedId == c.PublishedId && r.StoreId == store.Id && r.UserId != user.Id && r.ParentLiveId == null && r.Status == "started"))
                    resp.OtherChecklists.Add(new ChecklistStartedByOtherUser
                    {
                        ChecklistName = other.Name, UserFullName = FindUser(other.UserId.ToString())?.User.FullName, LiveDateUtc = other.LiveDateUtc,
                        LiveId = other.LiveId, Progress = (byte)other.Progress, MajorCategoryName = c.Category.Parent.Name, MajorCategoryId = c.ModuleId
                    });
            }
            return resp;
        }

        public Run NewRun(SeedChecklist c, int userId, int storeId, Guid? liveId = null, DateTime? liveDateUtc = null)
        {
            var run = new Run
            {
                LiveId = liveId ?? Guid.NewGuid(), PublishedId = c.PublishedId, UserId = userId, UserGuid = FindUser(userId.ToString()).User.UserGuid,
                StoreId = storeId, Name = c.Name, Xml = c.Xml, LiveDateUtc = liveDateUtc ?? DateTime.UtcNow
            };
            Runs.Add(run);
            return run;
        }

        public Run FindRun(Guid liveId) => Runs.FirstOrDefault(r => r.LiveId == liveId);

        /// <summary>Keeps the XML the app sent and works out the share of questions answered.</summary>
        public void Store(Run run, string xml, bool finish)
        {
            run.Xml = Unzip(xml);
            var questions = XDocument.Parse(run.Xml).Descendants("Questions").SelectMany(q => q.Elements()).ToList();
            run.Progress = questions.Count == 0 ? 0 : (int)Math.Round(100.0 * questions.Count(q => q.Attribute("DateAnswered") != null) / questions.Count);
            if (finish)
            {
                run.Status = "finished";
                run.FinishedUtc = DateTime.UtcNow;
            }
        }

        public LiveQuestionare Live(Run r, bool withData) => new LiveQuestionare
        {
            LiveId = r.LiveId, PublishedId = r.PublishedId, UserId = r.UserId, StoreId = r.StoreId, Name = r.Name, LiveDateUtc = r.LiveDateUtc,
            Status = r.Status, ChecklistData = withData ? Zip.ZipString(r.Xml) : null
        };

        /// <summary>The template an "Include Checklists" item of a questionnaire names.</summary>
        public SeedChecklist IncludedTemplate(string parentXml, Guid stepId, Guid questionId, Guid itemId)
        {
            var item = XDocument.Parse(parentXml).Descendants("Step").Where(s => (Guid?)s.Attribute("Id") == stepId)
                .SelectMany(s => s.Elements("Questions").Elements()).Where(q => (Guid?)q.Attribute("Id") == questionId)
                .SelectMany(q => q.Descendants("IncludeItem")).FirstOrDefault(i => (Guid?)i.Attribute("Id") == itemId);
            var templateId = (int?)item?.Attribute("QuestionareTemplateId");
            return Seed.Checklists.FirstOrDefault(c => c.TemplateId == templateId);
        }

        /// <summary>
        /// A child checklist's XML: its IncludedQuestionare publishing rule names the parent run and
        /// the ':'-separated chain of live ids from the top checklist down to that parent.
        /// </summary>
        public string ChildXml(SeedChecklist child, Guid parentLiveId)
        {
            var chain = new List<Guid>();
            for (var id = (Guid?)parentLiveId; id != null && id != Guid.Empty; id = FindRun(id.Value)?.ParentLiveId)
                chain.Insert(0, id.Value);
            if (chain.Count == 0) chain.Add(Guid.Empty);
            var doc = XDocument.Parse(child.Xml);
            var rule = doc.Descendants("IncludedQuestionare").First();
            rule.SetAttributeValue("HierachyId", string.Join(":", chain));
            rule.SetAttributeValue("ParentLiveQuestionareId", parentLiveId);
            return ToXml(doc);
        }

        public Run NewChildRun(Run parent, SeedChecklist child, Guid? liveId = null, DateTime? liveDateUtc = null)
        {
            var run = NewRun(child, parent.UserId, parent.StoreId, liveId, liveDateUtc);
            run.ParentLiveId = parent.LiveId;
            run.Xml = ChildXml(child, parent.LiveId);
            return run;
        }

        /// <summary>Publications the app may keep for offline use at this store.</summary>
        public CacheableCandidatesResponse Cacheable(User user, Store store, Dictionary<Guid, DateTime?> held)
        {
            var offline = PublishedAt(user, store).Where(c => c.Offline).ToList();
            return new CacheableCandidatesResponse
            {
                CacheableCandidates = offline.Where(c => !held.TryGetValue(c.PublishedId, out var cached) || cached == null || cached < c.DatePublishedUtc)
                    .Select(c => new CacheableCandidate { PublishedId = c.PublishedId, Name = c.Name, ModuleId = c.ModuleId, CategoryId = c.CategoryId, Sequence = c.Category.Sequence })
                    .ToList(),
                ArchivedPublishedIds = held.Keys.Where(id => offline.All(c => c.PublishedId != id)).ToList(),
                Modules = Seed.Modules
            };
        }

        public CacheableChecklist Precache(SeedChecklist c, int userId, int storeId) => new CacheableChecklist
        {
            PublishedId = c.PublishedId, UserId = userId, StoreId = storeId, Name = c.Name, DatePublishedUtc = c.DatePublishedUtc,
            Language = c.Language, CanCancel = c.CanCancel, ChecklistData = Zip.ZipString(c.Xml),
            IncludedChecklists = XDocument.Parse(c.Xml).Descendants("Step").SelectMany(s => s.Elements("Questions").Elements()
                .SelectMany(q => q.Descendants("IncludeItem").Select(i => (Step: s, Question: q, Item: i))))
                .Select(x => (x.Step, x.Question, x.Item, Child: Seed.Checklists.FirstOrDefault(t => t.TemplateId == (int)x.Item.Attribute("QuestionareTemplateId"))))
                .Where(x => x.Child != null)
                .Select(x => new CacheableIncludedChecklist
                {
                    StepId = (Guid)x.Step.Attribute("Id"), QuestionId = (Guid)x.Question.Attribute("Id"), IncludedItemId = (Guid)x.Item.Attribute("Id"),
                    UserId = userId, StoreId = storeId, Name = x.Child.Name, Language = x.Child.Language, ChecklistData = Zip.ZipString(ChildXml(x.Child, Guid.Empty))
                }).ToList()
        };

        /// <summary>The app's "u" dates ("2024-05-01 09:00:00Z"); now when it sent none.</summary>
        public static DateTime ParseUtc(string s) => string.IsNullOrEmpty(s) ? DateTime.UtcNow
            : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
