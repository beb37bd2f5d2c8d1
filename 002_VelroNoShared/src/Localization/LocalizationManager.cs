using System.IO;
using VelroNo.Shared.Database;

namespace VelroNo.Shared.Localization;

/// <summary>
/// لغة الواجهة: العربية (الافتراضية، من اليمين لليسار) والإنجليزية.
/// الاختيار يُحفظ في language.txt داخل مجلد بيانات البرنامج ويُقرأ عند أول استخدام.
/// </summary>
public static class LocalizationManager
{
    private static string? _lang;
    private static string LangFile => Path.Combine(VelroNoDbContext.AppDataDir, "language.txt");

    /// <summary>يتغير عند تبديل اللغة، لتعيد الصفحات والنوافذ ترجمة نصوصها.</summary>
    public static event Action? LanguageChanged;

    /// <summary>"ar" أو "en".</summary>
    public static string CurrentLanguage => _lang ??= LoadLanguage();

    /// <summary>True للإنجليزية (من اليسار لليمين).</summary>
    public static bool IsLTR => CurrentLanguage == "en";

    private static string LoadLanguage()
    {
        // A missing or unreadable file, or any value other than "en", gives Arabic.
        try
        {
            if (File.Exists(LangFile) && File.ReadAllText(LangFile).Trim() == "en") return "en";
        }
        catch { }
        return "ar";
    }

    /// <summary>
    /// "en" selects English, anything else Arabic. LanguageChanged is raised only when the
    /// language actually changes, so a handler that calls this again does not loop.
    /// </summary>
    public static void SetLanguage(string lang)
    {
        lang = lang == "en" ? "en" : "ar";
        if (lang == CurrentLanguage) return;
        _lang = lang;
        try
        {
            Directory.CreateDirectory(VelroNoDbContext.AppDataDir);
            File.WriteAllText(LangFile, lang);
        }
        catch { }
        LanguageChanged?.Invoke();
    }

    /// <summary>نص المفتاح باللغة الحالية؛ المفتاح غير المعروف يرجع كما هو.</summary>
    public static string Get(string key)
        => Entries.TryGetValue(key, out var e) ? (IsLTR ? e.En : e.Ar) : key;

    /// <summary>
    /// Gives a shown text in the current language: a text equal (ignoring surrounding spaces) to
    /// the other language's side of an entry is replaced by this language's side; any other text
    /// is returned unchanged. Used by PageLocalizationHelper.
    /// </summary>
    public static string Localize(string text)
        => (IsLTR ? ArToEn : EnToAr).TryGetValue(text.Trim(), out var t) ? t : text;

    // المفتاح -> (العربي، الإنجليزي). سطر لكل مدخل، مجمّعة حسب الصفحة.
    private static readonly Dictionary<string, (string Ar, string En)> Entries = new()
    {
        // -- عام --
        ["Save"]            = ("حفظ", "Save"),
        ["Cancel"]          = ("إلغاء", "Cancel"),
        ["Close"]           = ("إغلاق", "Close"),
        ["Add"]             = ("إضافة", "Add"),
        ["AddAll"]          = ("إضافة الكل", "Add All"),
        ["Delete"]          = ("حذف", "Delete"),
        ["Copy"]            = ("نسخ", "Copy"),
        ["Error"]           = ("خطأ", "Error"),
        ["Warning"]         = ("تنبيه", "Warning"),
        ["Name"]            = ("الاسم", "Name"),
        ["PatientName"]     = ("اسم المريض", "Patient Name"),
        ["Age"]             = ("العمر", "Age"),
        ["Gender"]          = ("الجنس", "Gender"),
        ["Phone"]           = ("الهاتف", "Phone"),
        ["Doctor"]          = ("الطبيب", "Doctor"),
        ["Male"]            = ("ذكر", "Male"),
        ["Female"]          = ("أنثى", "Female"),
        ["Year"]            = ("سنة", "Year"),
        ["Month"]           = ("شهر", "Month"),
        ["Day"]             = ("يوم", "Day"),
        ["SaveAndPrint"]    = ("حفظ وطباعة", "Save & Print"),
        ["WhatsApp"]        = ("واتساب", "WhatsApp"),
        ["Telegram"]        = ("تليغرام", "Telegram"),

        // -- النافذة الرئيسية والتنقل --
        ["UserManagement"]  = ("إدارة المستخدمين", "User Management"),
        ["Tutorials"]       = ("الشروحات", "Tutorials"),
        ["Waiting"]         = ("الانتظار", "Waiting"),
        ["WaitingQueue"]    = ("قائمة الانتظار", "Waiting Queue"),
        ["BackToHome"]      = ("العودة للرئيسية", "Back to Home"),
        ["BloodTests"]      = ("تحاليل الدم", "Blood Tests"),
        ["UrineAnalysis"]   = ("تحليل البول", "Urine Analysis"),
        ["StoolAnalysis"]   = ("تحليل البراز", "Stool Analysis"),
        ["SemenAnalysis"]   = ("تحليل السائل المنوي", "Semen Analysis"),
        ["PatientArchive"]  = ("أرشيف المرضى", "Patient Archive"),
        ["ActivityLog"]     = ("سجل النشاطات", "Activity Log"),
        ["Settings"]        = ("الإعدادات", "Settings"),
        ["Backup"]          = ("النسخ الاحتياطي", "Backup"),
        ["Reports"]         = ("التقارير", "Reports"),
        ["LabDevices"]      = ("أجهزة المختبر", "Lab Devices"),
        ["NoPermission"]    = ("ليس لديك صلاحية لفتح هذه الصفحة", "You do not have permission to open this page"),
        ["ContactManager"]  = ("راجع مدير النظام", "Please contact the administrator"),
        ["ActivateNow"]     = ("تفعيل الآن", "Activate Now"),
        ["LicMonthly"]      = ("شهري", "Monthly"),
        ["LicLifetime"]     = ("دائمي", "Lifetime"),
        ["LicTrial"]        = ("تجريبي", "Trial"),

        // -- نافذة حول البرنامج --
        ["About"]           = ("حول البرنامج", "About"),
        ["Support"]         = ("الدعم الفني", "Support"),
        ["SubTrial"]        = ("تجريبي — متبقي ", "Trial — "),
        ["DaysLeft"]        = (" أيام", " days left"),
        ["SubLifetime"]     = ("اشتراك دائمي", "Lifetime subscription"),
        ["SubMonthly"]      = ("اشتراك شهري", "Monthly subscription"),
        ["SubInactive"]     = ("غير مفعل", "Not activated"),
        ["SupportInquiry"]  = ("مرحبا، عندي استفسار عن برنامج VelroNo\nHW-ID: ", "Hello, I have a question about VelroNo\nHW-ID: "),

        // -- صفحة تحاليل الدم --
        ["SampleTime"]      = ("وقت سحب العينة", "Sample Time"),
        ["Now"]             = ("الآن", "Now"),
        ["RequestedTests"]  = ("التحاليل المطلوبة", "Requested Tests"),
        ["DoubleClickToAdd"]= ("انقر مرتين على تحليل لإضافته", "Double-click a test to add it"),
        ["SendToWaiting"]   = ("ارسال للانتظار", "Send to Waiting"),
        ["PrintBarcode"]    = ("طباعة الباركود", "Print Barcode"),
        ["InvalidTime"]     = ("وقت سحب العينة غير صحيح (مثال: 14:30)", "Invalid sample time (e.g. 14:30)"),

        // -- نافذة تعديل بيانات المريض --
        ["EditPatientData"] = ("تعديل بيانات المريض", "Edit Patient Data"),
        ["EPEnterName"]     = ("ادخل اسم المريض", "Enter the patient name"),
        ["EnterValidAge"]   = ("ادخل عمراً صحيحاً", "Enter a valid age"),
        ["EPSaved"]         = ("تم حفظ التعديلات بنجاح", "Changes saved successfully"),
        ["EPError"]         = ("خطأ في الحفظ: ", "Save error: "),

        // -- نافذة التفعيل --
        ["Activate"]        = ("تفعيل", "Activate"),
        ["FreeTrial"]       = ("تجربة مجانية", "Free Trial"),
        ["Copied"]          = ("تم النسخ", "Copied"),

        // -- نافذة رمز الدخول --
        ["WrongPin"]        = ("الرمز غير صحيح", "Wrong PIN"),
        ["Enter"]           = ("دخول", "Enter"),

        // -- قائمة الانتظار وإضافة مريض للانتظار --
        ["QueueEmpty"]      = ("فارغة", "Empty"),
        ["QueueEnter"]      = ("إدخال ▶", "Enter ▶"),
        ["VisitType"]       = ("نوع الزيارة", "Visit Type"),
        ["QueueAdd"]        = ("اضافة", "Add"),
        ["QueueCancel"]     = ("الغاء", "Cancel"),

        // -- نافذة تغيير الرمز --
        ["ChangePin"]       = ("تغيير الرمز", "Change PIN"),
        ["NewPin"]          = ("الرمز الجديد", "New PIN"),
        ["ConfirmPin"]      = ("تأكيد الرمز", "Confirm PIN"),

        // -- نافذة تعديل النتيجة --
        ["EditResult"]      = ("تعديل النتيجة", "Edit Result"),

        // -- نافذة البحث التلقائي عن الأجهزة --
        ["AutoDiscovery"]   = ("البحث التلقائي عن الأجهزة", "Automatic Device Discovery"),
        ["NetworkRange"]    = ("نطاق الشبكة:", "Network range:"),
        ["Scan"]            = ("🔍 بحث", "🔍 Search"),
        ["ScanHint"]        = ("اضغط بحث للعثور على الأجهزة", "Press Search to find devices"),
        ["DeviceAdded"]     = ("✅ تمت", "✅ Done"),

        // -- نافذة النتيجة التلقائية --
        ["AutoResult"]      = ("نتيجة تلقائية", "Automatic Result"),
        ["NameColon"]       = ("الاسم:", "Name:"),
        ["AgeColon"]        = ("العمر:", "Age:"),
        ["GenderColon"]     = ("الجنس:", "Gender:"),
        ["SampleIdColon"]   = ("رقم العينة: ", "Sample No.: "),
        ["Ignore"]          = ("تجاهل", "Ignore"),

        // -- أجهزة المختبر --
        ["DevTypeCBC"]      = ("تحليل الدم CBC", "Blood Count (CBC)"),
        ["DevTypeChem"]     = ("كيمياء حيوية", "Clinical Chemistry"),
        ["DevTypeImmuno"]   = ("مناعة وهرمونات", "Immunoassay"),
        ["DevTypeUrine"]    = ("بول", "Urine"),
        ["DevMappedCount"]  = (" رمز مربوط", " mapped codes"),

        // -- النطاقات المرجعية --
        ["RngDefault"]      = ("الافتراضي", "Default"),
        ["RngCountSuffix"]  = (" نطاق", " ranges"),

        // -- شاشة التحميل، تسجيل الدخول، الفاتورة، ليبل الأنابيب --
        ["SplashTagline"]   = ("نظام إدارة المختبر", "Laboratory Management System"),
        ["SplashDb"]        = ("جاري تجهيز قاعدة البيانات...", "Preparing the database..."),
        ["SplashLicense"]   = ("جاري فحص الترخيص...", "Checking the license..."),
        ["Login"]           = ("تسجيل الدخول", "Login"),
        ["Username"]        = ("اسم المستخدم", "Username"),
        ["Password"]        = ("كلمة المرور", "Password"),
        ["LoginEmpty"]      = ("ادخل اسم المستخدم وكلمة المرور", "Enter the username and password"),
        ["LoginWrong"]      = ("اسم المستخدم أو كلمة المرور غير صحيحة", "Wrong username or password"),
        ["Invoice"]         = ("الفاتورة", "Invoice"),
        ["InvPatient"]      = ("المريض", "Patient"),
        ["InvVisitNo"]      = ("رقم الزيارة", "Visit No."),
        ["InvTest"]         = ("التحليل", "Test"),
        ["InvPrice"]        = ("السعر", "Price"),
        ["InvSubtotal"]     = ("المجموع", "Subtotal"),
        ["InvDiscount"]     = ("الخصم", "Discount"),
        ["InvTotal"]        = ("الصافي", "Total"),
        ["InvPaid"]         = ("المدفوع", "Paid"),
        ["InvRemaining"]    = ("المتبقي", "Remaining"),
        ["InvInvalidAmount"]= ("ادخل مبلغاً صحيحاً في الخصم والمدفوع", "Enter a valid amount for the discount and paid"),
        ["LabelSize"]       = ("حجم الليبل", "Label Size"),
        ["Print"]           = ("طباعة", "Print"),

        // -- صفحات البول والبراز والسائل المنوي وصفحة الانتظار --
        ["AnEnterName"]      = ("ادخل اسم المريض", "Enter the patient name"),
        ["AnEnterOneResult"] = ("ادخل نتيجة واحدة على الاقل", "Enter at least one result"),
        ["AnSaved"]          = ("تم حفظ التقرير وطباعته بنجاح", "The report was saved and printed"),
        ["AnSaveError"]      = ("خطا في الحفظ: ", "Save error: "),
        ["AnPhysical"]       = ("الفحص الفيزيائي", "Physical Examination"),
        ["AnChemical"]       = ("الفحص الكيميائي", "Chemical Examination"),
        ["AnMicroscopic"]    = ("الفحص المجهري", "Microscopic Examination"),
        ["AnMacroscopic"]    = ("الفحص العياني", "Macroscopic Examination"),
        ["AnParasitology"]   = ("الطفيليات", "Parasitology"),
        ["AnBiochemical"]    = ("الفحوص الكيميائية", "Biochemical Tests"),
        ["AnColor"]          = ("اللون", "Color"),
        ["AnAppearance"]     = ("المظهر", "Appearance"),
        ["AnPH"]             = ("الحموضة pH", "pH"),
        ["AnSpGravity"]      = ("الكثافة النوعية", "Specific Gravity"),
        ["AnProtein"]        = ("البروتين", "Protein"),
        ["AnGlucose"]        = ("السكر", "Glucose"),
        ["AnKetones"]        = ("الكيتونات", "Ketones"),
        ["AnBilirubin"]      = ("البيليروبين", "Bilirubin"),
        ["AnUrobilinogen"]   = ("اليوروبيلينوجين", "Urobilinogen"),
        ["AnNitrite"]        = ("النتريت", "Nitrite"),
        ["AnPusCells"]       = ("خلايا القيح", "Pus Cells"),
        ["AnRBCs"]           = ("كريات الدم الحمراء", "RBCs"),
        ["AnEpCells"]        = ("الخلايا الظهارية", "Epithelial Cells"),
        ["AnCasts"]          = ("الأسطوانات", "Casts"),
        ["AnCrystals"]       = ("البلورات", "Crystals"),
        ["AnBacteria"]       = ("البكتيريا", "Bacteria"),
        ["AnYeast"]          = ("الخمائر", "Yeast Cells"),
        ["AnMucus"]          = ("المخاط", "Mucus"),
        ["AnConsistency"]    = ("القوام", "Consistency"),
        ["AnBlood"]          = ("الدم", "Blood"),
        ["AnFat"]            = ("الدهون", "Fat Globules"),
        ["AnUndigested"]     = ("طعام غير مهضوم", "Undigested Food"),
        ["AnOva"]            = ("البيوض", "Ova"),
        ["AnLarvae"]         = ("اليرقات", "Larvae"),
        ["AnCysts"]          = ("الأكياس", "Cysts"),
        ["AnProtozoa"]       = ("الأوالي (الطور الخضري)", "Protozoa (Vegetative)"),
        ["AnOccultBlood"]    = ("الدم الخفي", "Occult Blood"),
        ["AnReducing"]       = ("المواد المختزلة", "Reducing Substances"),
        ["AnRemarks"]        = ("ملاحظات", "Remarks"),
        ["WtPatients"]       = ("المرضى في الانتظار", "Waiting Patients"),
        ["WtEnter"]          = ("إدخال", "Enter Results"),
        ["WtAdd"]            = ("إضافة للانتظار", "Add to Queue"),
        ["WtPending"]        = ("نتائج الأجهزة بانتظار المراجعة", "Analyzer Results Awaiting Review"),
        ["WtReview"]         = ("مراجعة وحفظ", "Review & Save"),
        ["WtTodayVisits"]    = ("زيارات اليوم", "Today's Visits"),
        ["WtType"]           = ("النوع", "Type"),
        ["WtTests"]          = ("التحاليل", "Tests"),
        ["WtTime"]           = ("الوقت", "Time"),
        ["WtPatient"]        = ("المريض", "Patient"),
        ["WtDevice"]         = ("الجهاز", "Device"),
        ["WtSampleNo"]       = ("رقم العينة", "Sample No."),
        ["WtResults"]        = ("النتائج", "Results"),
        ["WtAbnormal"]       = ("الشاذ", "Abnormal"),
        ["WtAgo"]            = ("منذ", "Elapsed"),
        ["WtVisitNo"]        = ("رقم الزيارة", "Visit No."),
        ["WtTypeBlood"]      = ("دم", "Blood"),
        ["WtTypeUrine"]      = ("بول", "Urine"),
        ["WtTypeStool"]      = ("براز", "Stool"),
        ["WtConfirmDelete"]  = ("حذف {0} من قائمة الانتظار؟", "Remove {0} from the waiting queue?"),
        ["WtConfirmDiscard"] = ("تجاهل نتيجة {0}؟ لا يمكن استرجاعها.", "Discard the result of {0}? It cannot be recovered."),
    };

    // Reverse look-ups for Localize; where two entries share a text the first one wins.
    private static readonly Dictionary<string, string> ArToEn = BuildMap(arToEn: true);
    private static readonly Dictionary<string, string> EnToAr = BuildMap(arToEn: false);

    private static Dictionary<string, string> BuildMap(bool arToEn)
    {
        var map = new Dictionary<string, string>();
        foreach (var (ar, en) in Entries.Values)
            map.TryAdd((arToEn ? ar : en).Trim(), arToEn ? en : ar);
        return map;
    }
}
