/*
 * Provides the lab app's database operations as synchronous methods over patients, visits,
 * per-test results, urine and stool results, test configuration and ranges, invoices, settings and
 * an activity log. Each method that touches the database opens its own short-lived
 * VelroNoDbContext through CreateContext and disposes it before returning. As a result, nothing
 * stays tracked between calls, most reads return detached entities via AsNoTracking, and updates
 * re-fetch the row by key before changing it. Adding, editing or deleting a test or a range raises
 * a counter kept in the settings table, which GetTestsVersion exposes. Dashboard counts, income
 * and chart buckets use local-time day and month boundaries taken from DateTime.Today and
 * DateTime.Now.
 */
using VelroNo.Shared.Models;
using VelroNo.Shared;
using Microsoft.EntityFrameworkCore;

namespace VelroNo.Shared.Database;

public class DatabaseService
{
    /// <summary>
    /// A new context per call means an entity returned by one method is not tracked by the next
    /// one, so the update methods look the row up again instead of attaching the caller's object.
    /// </summary>
    private VelroNoDbContext CreateContext() => new();

    // ===== Patient CRUD =====
    public Patient AddPatient(string name, int age, string gender, string ageUnit = "سنة")
    {
        // Always inserts a new row without looking for an existing name, unlike
        // GetOrCreatePatient. Only the name is trimmed, and phone and doctor are not set here.
        // After SaveChanges the returned object carries any key the database generated.
        using var db = CreateContext();
        var patient = new Patient { Name = name.Trim(), Age = age, AgeUnit = ageUnit, Gender = gender };
        db.Patients.Add(patient);
        db.SaveChanges();
        return patient;
    }

    /// <summary>
    /// A patient is identified by trimmed name alone, so two people with the same name resolve to
    /// one record. On a match, age, age unit and gender always overwrite the stored values. Phone
    /// and doctor only replace the stored values when the argument is not blank, so passing "  "
    /// keeps the old phone, and blank input can never clear these two fields here.
    /// </summary>
    public Patient GetOrCreatePatient(string name, int age, string gender, string phone = "", string doctor = "", string ageUnit = "سنة")
    {
        using var db = CreateContext();
        string trimmed = name.Trim();
        // No order is given, so if several rows share the name, whichever one the database returns
        // first is used.
        var existing = db.Patients.FirstOrDefault(p => p.Name == trimmed);
        if (existing == null)
        {
            existing = new Patient
            {
                Name = trimmed,
                Age = age,
                AgeUnit = ageUnit,
                Gender = gender,
                Phone = phone.Trim(),
                Doctor = doctor.Trim()
            };
            db.Patients.Add(existing);
            db.SaveChanges();
        }
        else
        {
            // Update phone/doctor/age if provided and different
            bool dirty = false;
            if (existing.Age != age) { existing.Age = age; dirty = true; }
            if (existing.AgeUnit != ageUnit) { existing.AgeUnit = ageUnit; dirty = true; }
            if (existing.Gender != gender) { existing.Gender = gender; dirty = true; }
            if (phone.Trim().Length > 0 && existing.Phone != phone.Trim()) { existing.Phone = phone.Trim(); dirty = true; }
            if (doctor.Trim().Length > 0 && existing.Doctor != doctor.Trim()) { existing.Doctor = doctor.Trim(); dirty = true; }
            // SaveChanges runs only when some field actually changed, so an unchanged repeat call
            // writes nothing.
            if (dirty) db.SaveChanges();
        }
        // In both branches the returned entity belongs to a context that is disposed on return, so
        // later edits to it are not saved unless passed to UpdatePatient.
        return existing;
    }

    public Patient? GetPatientById(int id)
    {
        using var db = CreateContext();
        return db.Patients.AsNoTracking().FirstOrDefault(p => p.Id == id);
    }

    public Patient? GetPatientByName(string name)
    {
        using var db = CreateContext();
        string trimmed = name.Trim();
        return db.Patients.AsNoTracking().FirstOrDefault(p => p.Name == trimmed);
    }

    public List<string> GetAllPatientNames()
    {
        using var db = CreateContext();
        return db.Patients.AsNoTracking().OrderBy(p => p.Name).Select(p => p.Name).ToList();
    }

    /// <summary>
    /// Copies every editable field onto the stored row, trimming name, phone and doctor. An Id that
    /// matches no row is ignored without an error.
    /// </summary>
    public void UpdatePatient(Patient patient)
    {
        using var db = CreateContext();
        var existing = db.Patients.FirstOrDefault(p => p.Id == patient.Id);
        if (existing != null)
        {
            existing.Name = patient.Name.Trim();
            existing.Age = patient.Age;
            existing.AgeUnit = patient.AgeUnit;
            existing.Gender = patient.Gender;
            existing.Phone = patient.Phone.Trim();
            existing.Doctor = patient.Doctor.Trim();
            db.SaveChanges();
        }
    }

    // ===== Patient summary =====
    public List<PatientSummary> GetPatientsSummary(string search = "")
    {
        using var db = CreateContext();
        // An empty or whitespace-only search returns every patient. Otherwise a patient matches
        // when the term is a substring of the name, phone or doctor.
        var term = search.Trim();
        var query = db.Patients.AsNoTracking().AsQueryable();
        if (term.Length > 0)
            query = query.Where(p => p.Name.Contains(term) || p.Phone.Contains(term) || p.Doctor.Contains(term));
        var patients = query.ToList();

        // Visit aggregates are grouped for all patients in one query, not only the filtered ones.
        // They are then keyed by PatientId so each patient is matched with a dictionary lookup
        // rather than a query per patient.
        var counts = db.Visits.AsNoTracking()
            .GroupBy(v => v.PatientId)
            .Select(g => new { PatientId = g.Key, Count = g.Count(), First = g.Min(v => v.VisitDate), Last = g.Max(v => v.VisitDate) })
            .ToList()
            .ToDictionary(x => x.PatientId);

        var result = new List<PatientSummary>();
        foreach (var p in patients)
        {
            // A patient with no visits leaves c null, giving a count of 0 and DateTime.MinValue
            // for both dates.
            counts.TryGetValue(p.Id, out var c);
            result.Add(new PatientSummary
            {
                Id = p.Id, Name = p.Name, Age = p.Age, AgeUnit = p.AgeUnit, Gender = p.Gender,
                Phone = p.Phone, Doctor = p.Doctor,
                VisitsCount = c?.Count ?? 0,
                FirstVisit = c?.First ?? DateTime.MinValue,
                LastVisit = c?.Last ?? DateTime.MinValue
            });
        }
        // Sorting by LastVisit descending places patients with no visits, whose date is MinValue,
        // at the end.
        return result.OrderByDescending(x => x.LastVisit).ToList();
    }

    // ===== تاريخ زيارات المريض =====
    public List<Visit> GetPatientVisits(int patientId)
    {
        using var db = CreateContext();
        // Newest first means highest Id first, that is, order of creation rather than VisitDate.
        return db.Visits.AsNoTracking()
            .Include(v => v.Patient)
            .Where(v => v.PatientId == patientId)
            .OrderByDescending(v => v.Id)
            .ToList();
    }

    /// <summary>
    /// Joins results to visits to filter by patient and orders the rows by visit date, oldest
    /// first. The projection runs as SQL. The value tuples are built only after ToList, in memory,
    /// because C# expression trees cannot contain tuple literals.
    /// </summary>
    public List<(DateTime VisitDate, string ResultValue, int IsAbnormal)> GetTestHistory(int patientId, int testId)
    {
        using var db = CreateContext();
        return db.Results
            .Join(db.Visits,
                r => r.VisitId,
                v => v.Id,
                (r, v) => new { r, v })
            .Where(x => x.v.PatientId == patientId && x.r.TestId == testId)
            .OrderBy(x => x.v.VisitDate)
            .Select(x => new { x.v.VisitDate, x.r.ResultValue, x.r.IsAbnormal })
            .AsNoTracking()
            .ToList()
            .Select(x => (x.VisitDate, x.ResultValue, x.IsAbnormal))
            .ToList();
    }

    public List<TestConfig> GetPatientTests(int patientId)
    {
        using var db = CreateContext();
        // Works in two steps: first the distinct test ids this patient has results for, then the
        // TestConfig rows whose Id is in that list. A result whose test config no longer exists
        // simply drops out.
        var testIds = db.Results
            .Join(db.Visits,
                r => r.VisitId,
                v => v.Id,
                (r, v) => new { r, v })
            .Where(x => x.v.PatientId == patientId)
            .Select(x => x.r.TestId)
            .Distinct()
            .ToList();

        return db.TestsConfig.AsNoTracking()
            .Where(t => testIds.Contains(t.Id))
            .OrderBy(t => t.Category)
            .ThenBy(t => t.SubGroup)
            .ThenBy(t => t.Name)
            .ToList();
    }

    public void DeletePatient(int patientId)
    {
        using var db = CreateContext();
        var patient = db.Patients.Find(patientId);
        if (patient != null)
        {
            db.Patients.Remove(patient);
            db.SaveChanges();
        }
    }

    // ===== Visit CRUD =====
    public Visit AddVisit(int patientId, string visitType, DateTime? date = null, DateTime? sampleTime = null)
    {
        // A null date becomes the local current time. SampleTime may stay null and be filled in
        // later through UpdateSampleTime.
        using var db = CreateContext();
        var visit = new Visit
        {
            PatientId = patientId,
            VisitType = visitType,
            VisitDate = date ?? DateTime.Now,
            SampleTime = sampleTime
        };
        db.Visits.Add(visit);
        db.SaveChanges();
        return visit;
    }

    // Time sample received can be added/updated after the visit is saved
    public void UpdateSampleTime(int visitId, DateTime? sampleTime)
    {
        using var db = CreateContext();
        var visit = db.Visits.Find(visitId);
        if (visit == null) return;
        visit.SampleTime = sampleTime;
        db.SaveChanges();
    }

    public List<Visit> GetVisits()
    {
        using var db = CreateContext();
        // Returns every visit with its patient, with no paging, newest Id first.
        return db.Visits.AsNoTracking().Include(v => v.Patient).OrderByDescending(v => v.Id).ToList();
    }

    public Visit? GetVisitById(int visitId)
    {
        using var db = CreateContext();
        return db.Visits.AsNoTracking().Include(v => v.Patient).FirstOrDefault(v => v.Id == visitId);
    }

    public void DeleteVisit(int visitId)
    {
        using var db = CreateContext();
        var visit = db.Visits.Find(visitId);
        if (visit != null)
        {
            db.Visits.Remove(visit);
            db.SaveChanges();
        }
    }

    // ===== Result CRUD =====
    public void AddResults(IEnumerable<Result> results)
    {
        using var db = CreateContext();
        // All results go into a single SaveChanges, which EF Core runs in one transaction, so the
        // batch is saved together or not at all. An empty sequence saves nothing.
        db.Results.AddRange(results);
        db.SaveChanges();
    }

    public List<Result> GetResultsByVisit(int visitId)
    {
        using var db = CreateContext();
        return db.Results
            .AsNoTracking()
            .Include(r => r.TestConfig)
            .Where(r => r.VisitId == visitId)
            .ToList();
    }

    /// <summary>
    /// The patient's latest result of this test on an earlier visit, with that visit's date, for
    /// the report's Previous column; none when there is no earlier one.
    /// </summary>
    public (string value, DateTime date)? GetPreviousResult(string patientName, int testId, int visitId)
    {
        using var db = CreateContext();
        string trimmed = patientName.Trim();
        // Earlier here means a lower VisitId, not an earlier date. The patient is matched by
        // trimmed name through Visit.Patient, so records sharing a name share this history. For
        // example, if the test has results on visits 10, 14 and 20 and visitId is 20, the row from
        // visit 14 is returned with that visit's date.
        var prev = db.Results.AsNoTracking()
            .Where(r => r.TestId == testId && r.VisitId < visitId && r.Visit.Patient.Name == trimmed)
            .OrderByDescending(r => r.VisitId)
            .Select(r => new { r.ResultValue, r.Visit.VisitDate })
            .FirstOrDefault();
        // The anonymous row is null when no earlier result exists, which yields a null tuple.
        return prev == null ? null : (prev.ResultValue, prev.VisitDate);
    }

    public void UpdateResult(int resultId, string newValue, int isAbnormal)
    {
        using var db = CreateContext();
        // An unknown resultId changes nothing and raises no error.
        var result = db.Results.Find(resultId);
        if (result != null)
        {
            result.ResultValue = newValue;
            result.IsAbnormal = isAbnormal;
            db.SaveChanges();
        }
    }

    public void DeleteResult(int resultId)
    {
        using var db = CreateContext();
        var result = db.Results.Find(resultId);
        if (result != null)
        {
            db.Results.Remove(result);
            db.SaveChanges();
        }
    }
    // ===== Urine Result =====
    public void AddUrineResult(UrineResult urine)
    {
        using var db = CreateContext();
        db.UrineResults.Add(urine);
        db.SaveChanges();
    }

    public UrineResult? GetUrineResult(int visitId)
    {
        using var db = CreateContext();
        return db.UrineResults.AsNoTracking().FirstOrDefault(u => u.VisitId == visitId);
    }

    public void UpdateUrineResult(UrineResult urine)
    {
        using var db = CreateContext();
        var existing = db.UrineResults.FirstOrDefault(u => u.Id == urine.Id);
        if (existing != null)
        {
            // SetValues copies every property of urine whose name matches onto the tracked row.
            // The caller's object must therefore carry the full set of values, not just the edited
            // ones.
            db.Entry(existing).CurrentValues.SetValues(urine);
            db.SaveChanges();
        }
    }

    // ===== Stool Result =====
    public void AddStoolResult(StoolResult stool)
    {
        using var db = CreateContext();
        db.StoolResults.Add(stool);
        db.SaveChanges();
    }

    public StoolResult? GetStoolResult(int visitId)
    {
        using var db = CreateContext();
        return db.StoolResults.AsNoTracking().FirstOrDefault(s => s.VisitId == visitId);
    }

    public void UpdateStoolResult(StoolResult stool)
    {
        using var db = CreateContext();
        var existing = db.StoolResults.FirstOrDefault(s => s.Id == stool.Id);
        if (existing != null)
        {
            // Same whole-object copy as UpdateUrineResult: any property left unset on stool
            // overwrites the stored value.
            db.Entry(existing).CurrentValues.SetValues(stool);
            db.SaveChanges();
        }
    }

    // ===== Test Config =====
    public List<TestConfig> GetAllTests()
    {
        using var db = CreateContext();
        // Ordered by category, then sub-group, then name. GetPatientTests uses the same order.
        return db.TestsConfig
            .AsNoTracking()
            .OrderBy(t => t.Category)
            .ThenBy(t => t.SubGroup)
            .ThenBy(t => t.Name)
            .ToList();
    }

    public TestConfig AddTest(TestConfig test)
    {
        using var db = CreateContext();
        db.TestsConfig.Add(test);
        db.SaveChanges();
        // The version is raised only after the save succeeds, so a failed insert never changes it.
        BumpTestsVersion();
        return test;
    }

    public void UpdateTest(TestConfig test)
    {
        using var db = CreateContext();
        var existing = db.TestsConfig.FirstOrDefault(t => t.Id == test.Id);
        if (existing != null)
        {
            // Copies all matching properties from test, as in UpdateUrineResult, then raises the
            // version.
            db.Entry(existing).CurrentValues.SetValues(test);
            db.SaveChanges();
            BumpTestsVersion();
        }
    }

    public void DeleteTest(int testId)
    {
        using var db = CreateContext();
        var test = db.TestsConfig.Find(testId);
        if (test != null)
        {
            db.TestsConfig.Remove(test);
            db.SaveChanges();
            BumpTestsVersion();
        }
    }

    private const string TestsVersionKey = "TestsVersion";

    /// <summary>
    /// Reads the counter and writes it back plus one, through GetSetting and SetSetting, each in
    /// its own context. A missing or non-numeric value parses as 0 and becomes "1", while "7"
    /// becomes "8". Any exception is swallowed, so a failed bump never fails the test or range
    /// change that has already been saved.
    /// </summary>
    private void BumpTestsVersion()
    {
        try
        {
            int.TryParse(GetSetting(TestsVersionKey, "0"), out int current);
            SetSetting(TestsVersionKey, (current + 1).ToString());
        }
        catch { }
    }

    /// <summary>
    /// Returns "0" until the first bump. A different value means a test or range was added, edited
    /// or deleted since it was last read.
    /// </summary>
    public string GetTestsVersion() => GetSetting(TestsVersionKey, "0");

    public List<string> GetDistinctCategories()
    {
        using var db = CreateContext();
        return db.TestsConfig.Select(t => t.Category).Distinct().OrderBy(c => c).ToList();
    }

    public List<string> GetSubGroups(string category)
    {
        using var db = CreateContext();
        // Sub-groups of one category only, distinct and sorted. An unknown category yields an
        // empty list.
        return db.TestsConfig
            .Where(t => t.Category == category)
            .Select(t => t.SubGroup)
            .Distinct()
            .OrderBy(s => s)
            .ToList();
    }

    // ===== Activity Log =====
    public void LogAction(string actionType, string description)
    {
        using var db = CreateContext();
        db.ActivityLogs.Add(new ActivityLog
        {
            ActionType = actionType,
            Description = description,
            Timestamp = DateTime.Now
        });
        db.SaveChanges();
    }

    /// <summary>
    /// A null or empty filter returns every entry. Otherwise the action type must match exactly.
    /// Results are ordered newest Id first.
    /// </summary>
    public List<ActivityLog> GetActivityLog(string? filterType = null)
    {
        using var db = CreateContext();
        var query = db.ActivityLogs.AsQueryable();
        if (!string.IsNullOrEmpty(filterType))
            query = query.Where(a => a.ActionType == filterType);
        return query.OrderByDescending(a => a.Id).AsNoTracking().ToList();
    }

    // ===== Dashboard Stats =====
    public int GetTodayVisitsCount()
    {
        using var db = CreateContext();
        var today = DateTime.Today;
        // The window is local midnight today up to, but not including, midnight tomorrow.
        // GetTodayVisits uses the same window.
        return db.Visits.Count(v => v.VisitDate >= today && v.VisitDate < today.AddDays(1));
    }

    // Today's visits with their patients, newest first, on the same local day as the count above.
    public List<Visit> GetTodayVisits()
    {
        using var db = CreateContext();
        var today = DateTime.Today;
        return db.Visits.AsNoTracking().Include(v => v.Patient)
            .Where(v => v.VisitDate >= today && v.VisitDate < today.AddDays(1))
            .OrderByDescending(v => v.Id)
            .ToList();
    }

    public int GetMonthVisitsCount()
    {
        using var db = CreateContext();
        // Runs from the first day of the current month up to, but not including, the first day of
        // the next month.
        var start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        return db.Visits.Count(v => v.VisitDate >= start && v.VisitDate < start.AddMonths(1));
    }

    public int GetAbnormalResultsCount()
    {
        using var db = CreateContext();
        // Any flag other than Normal counts, across all results ever saved, not just today's.
        return db.Results.Count(r => r.IsAbnormal != AbnormalFlags.Normal);
    }

    public List<Visit> GetRecentVisits(int count = 5)
    {
        using var db = CreateContext();
        // Most recent by Id. Passing 0 or less returns an empty list.
        return db.Visits.AsNoTracking().Include(v => v.Patient)
            .OrderByDescending(v => v.Id)
            .Take(count)
            .ToList();
    }

    // ===== Invoices =====
    public Invoice AddInvoice(Invoice invoice)
    {
        using var db = CreateContext();
        db.Invoices.Add(invoice);
        db.SaveChanges();
        return invoice;
    }

    public Invoice? GetInvoiceByVisit(int visitId)
    {
        using var db = CreateContext();
        return db.Invoices.AsNoTracking().FirstOrDefault(i => i.VisitId == visitId);
    }

    public List<Invoice> GetInvoicesBetween(DateTime from, DateTime to)
    {
        using var db = CreateContext();
        // from is inclusive and to is exclusive, so covering a whole last day means passing the
        // next day's midnight as to.
        return db.Invoices.AsNoTracking()
            .Where(i => i.CreatedAt >= from && i.CreatedAt < to)
            .OrderByDescending(i => i.Id)
            .ToList();
    }

    public double GetTodayIncome()
    {
        using var db = CreateContext();
        var today = DateTime.Today;
        // Casting Paid to double? makes Sum over no rows yield null instead of throwing, and ?? 0
        // turns that null into zero.
        return db.Invoices.Where(i => i.CreatedAt >= today && i.CreatedAt < today.AddDays(1)).Sum(i => (double?)i.Paid) ?? 0;
    }

    public double GetMonthIncome()
    {
        using var db = CreateContext();
        var start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        return db.Invoices.Where(i => i.CreatedAt >= start && i.CreatedAt < start.AddMonths(1)).Sum(i => (double?)i.Paid) ?? 0;
    }

    // ===== App Settings (lab info) =====
    public string GetSetting(string key, string defaultValue = "")
    {
        using var db = CreateContext();
        // Find looks the row up by its key. A missing row, or one with a null Value, returns
        // defaultValue.
        var s = db.AppSettings.Find(key);
        return s?.Value ?? defaultValue;
    }

    /// <summary>
    /// Acts as an upsert: it inserts a new key or overwrites the value of an existing one.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        using var db = CreateContext();
        var s = db.AppSettings.Find(key);
        if (s == null)
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        else
            s.Value = value;
        db.SaveChanges();
    }

    // ===== Analytics (Charts) =====
    public List<(string Label, int Count)> GetDailyVisitCounts(int days = 7)
    {
        using var db = CreateContext();
        // For days = 7 the window starts six days before today and ends at tomorrow's midnight.
        // Only the visit dates are loaded, then counted per day in memory, so days with no visits
        // still get a 0 entry.
        var start = DateTime.Today.AddDays(-(days - 1));
        var dates = db.Visits.Where(v => v.VisitDate >= start && v.VisitDate < DateTime.Today.AddDays(1))
            .Select(v => v.VisitDate).ToList();
        var result = new List<(string, int)>();
        for (int i = 0; i < days; i++)
        {
            var day = start.AddDays(i);
            // day is a midnight value, so comparing d.Date to it matches every visit on that
            // calendar day.
            int count = dates.Count(d => d.Date == day);
            // Labels are day/month without zero padding, for example "9/3".
            result.Add(($"{day.Day}/{day.Month}", count));
        }
        return result;
    }

    public List<(string Label, int Count)> GetMonthlyVisitCounts(int months = 6)
    {
        using var db = CreateContext();
        var now = DateTime.Now;
        // For months = 6 the first bucket starts five months before the current month's first day.
        // The query has no upper bound, so visits dated after the current month are loaded but
        // fall outside every bucket.
        var start = new DateTime(now.Year, now.Month, 1).AddMonths(-(months - 1));
        var dates = db.Visits.Where(v => v.VisitDate >= start).Select(v => v.VisitDate).ToList();
        var result = new List<(string, int)>();
        for (int i = 0; i < months; i++)
        {
            var month = start.AddMonths(i);
            var next = month.AddMonths(1);
            int count = dates.Count(d => d >= month && d < next);
            // Labels are month/two-digit year without padding, so a year ending in 05 shows as 5.
            result.Add(($"{month.Month}/{month.Year % 100}", count));
        }
        return result;
    }

    public int GetMaxVisitId()
    {
        using var db = CreateContext();
        // Checking Any first avoids Max over an empty table, which would throw. It returns 0 when
        // there are no visits.
        return db.Visits.Any() ? db.Visits.Max(v => v.Id) : 0;
    }
    // ===== Per-Test Ranges =====
    public List<TestRange> GetAllRanges()
    {
        using var db = CreateContext();
        return db.TestRanges.AsNoTracking().OrderBy(r => r.TestId).ToList();
    }

    public List<TestRange> GetRangesForTest(int testId)
    {
        using var db = CreateContext();
        return db.TestRanges.AsNoTracking().Where(r => r.TestId == testId).ToList();
    }

    public TestRange AddRange(TestRange range)
    {
        using var db = CreateContext();
        db.TestRanges.Add(range);
        db.SaveChanges();
        BumpTestsVersion();
        return range;
    }

    /// <summary>
    /// Copies only the range's criteria, limits and note, never TestId, so a range cannot be moved
    /// to another test here. The version is raised after the save.
    /// </summary>
    public void UpdateRange(TestRange range)
    {
        using var db = CreateContext();
        var existing = db.TestRanges.FirstOrDefault(r => r.Id == range.Id);
        if (existing != null)
        {
            existing.Gender = range.Gender;
            existing.AgeFrom = range.AgeFrom;
            existing.AgeTo = range.AgeTo;
            existing.Condition = range.Condition;
            existing.RMin = range.RMin;
            existing.RMax = range.RMax;
            existing.Note = range.Note;
            db.SaveChanges();
            BumpTestsVersion();
        }
    }

    public void DeleteRange(int rangeId)
    {
        using var db = CreateContext();
        var r = db.TestRanges.Find(rangeId);
        // An unknown rangeId changes nothing and leaves the version as it is.
        if (r != null) { db.TestRanges.Remove(r); db.SaveChanges(); BumpTestsVersion(); }
    }

    /// <summary>
    /// Loads this test's ranges and hands the choice to RangeResolver.Resolve together with gender,
    /// age and condition. The age is a plain number, and no age unit is passed.
    /// </summary>
    public EffectiveRange GetEffectiveRange(TestConfig test, string gender, int age, string condition = "")
    {
        var ranges = GetRangesForTest(test.Id);
        return RangeResolver.Resolve(test, ranges, gender, age, condition);
    }
}
