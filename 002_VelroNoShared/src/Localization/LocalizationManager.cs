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

        // -- صفحات الإعدادات والنسخ الاحتياطي وأجهزة المختبر --
        ["SetLabPrint"]       = ("المختبر والطباعة", "Lab & Printing"),
        ["SetLabName"]        = ("اسم المختبر", "Lab Name"),
        ["SetAddress"]        = ("العنوان", "Address"),
        ["SetSpecialty"]      = ("الاختصاص", "Specialty"),
        ["SetLogoFile"]       = ("ملف الشعار", "Logo File"),
        ["SetTemplate"]       = ("قالب التقرير", "Report Template"),
        ["SetBlue"]           = ("أزرق", "Blue"),
        ["SetGreen"]          = ("أخضر", "Green"),
        ["SetPurple"]         = ("بنفسجي", "Purple"),
        ["SetDark"]           = ("داكن", "Dark"),
        ["SetTemplatePdf"]    = ("ملف PDF كقالب (اختياري)", "Template PDF File (optional)"),
        ["SetHeader"]         = ("الترويسة", "Header"),
        ["SetHeaderProgram"]  = ("يطبعها البرنامج", "Printed by the program"),
        ["SetHeaderPre"]      = ("ورق مطبوع مسبقاً", "Preprinted paper"),
        ["SetHeaderMm"]       = ("الترويسة (مم)", "Header (mm)"),
        ["SetFooterMm"]       = ("التذييل (مم)", "Footer (mm)"),
        ["SetPrintOutput"]    = ("الطباعة", "Printing"),
        ["SetPreview"]        = ("معاينة قبل الطباعة", "Preview before printing"),
        ["SetDirect"]         = ("طباعة مباشرة", "Print directly"),
        ["SetPrinter"]        = ("الطابعة", "Printer"),
        ["SetDefaultPrinter"] = ("الطابعة الافتراضية", "Default printer"),
        ["SetCumulative"]     = ("إظهار النتيجة السابقة في التقرير", "Show the previous result on the report"),
        ["SetCurrency"]       = ("العملة", "Currency"),
        ["SetTests"]          = ("التحاليل", "Tests"),
        ["SetTestName"]       = ("اسم التحليل", "Test Name"),
        ["SetCategory"]       = ("القسم", "Category"),
        ["SetSubGroup"]       = ("المجموعة", "Sub-group"),
        ["SetType"]           = ("النوع", "Type"),
        ["SetNumeric"]        = ("رقمي", "Numeric"),
        ["SetText"]           = ("نصي", "Text"),
        ["SetMin"]            = ("الأدنى", "Min"),
        ["SetMax"]            = ("الأعلى", "Max"),
        ["SetNormalText"]     = ("النص الطبيعي", "Normal Text"),
        ["SetUnit"]           = ("الوحدة", "Unit"),
        ["SetPrice"]          = ("السعر", "Price"),
        ["SetEdit"]           = ("تعديل", "Edit"),
        ["SetReference"]      = ("المرجع", "Normal Range"),
        ["SetRanges"]         = ("النطاقات المرجعية", "Reference Ranges"),
        ["SetAll"]            = ("الكل", "All"),
        ["SetAgeFrom"]        = ("من عمر", "Age From"),
        ["SetAgeTo"]          = ("إلى عمر", "Age To"),
        ["SetCondition"]      = ("الحالة الفسيولوجية", "Condition"),
        ["SetNote"]           = ("ملاحظة", "Note"),
        ["SetAnyCondition"]   = ("أي حالة", "Any condition"),
        ["SetSaved"]          = ("تم حفظ الإعدادات", "Settings saved"),
        ["SetTestNameRequired"] = ("ادخل اسم التحليل", "Enter the test name"),
        ["SetNotNumber"]      = ("ادخل أرقاماً صحيحة في حقول الأرقام", "Enter valid numbers in the number fields"),
        ["SetSelectTest"]     = ("اختر تحليلاً أولاً", "Select a test first"),
        ["SetSelectRange"]    = ("اختر نطاقاً أولاً", "Select a range first"),
        ["SetConfirmDeleteTest"]  = ("حذف التحليل مع نطاقاته ونتائجه المحفوظة؟\n", "Delete the test with its ranges and saved results?\n"),
        ["SetConfirmDeleteRange"] = ("حذف النطاق المحدد؟", "Delete the selected range?"),
        ["BakNow"]            = ("نسخ احتياطي الآن", "Back Up Now"),
        ["BakRestore"]        = ("استعادة النسخة المحددة", "Restore Selected Backup"),
        ["BakOpenFolder"]     = ("فتح مجلد النسخ", "Open Backup Folder"),
        ["BakList"]           = ("النسخ المحفوظة (الأحدث أولاً)", "Saved backups (newest first)"),
        ["BakFile"]           = ("الملف", "File"),
        ["BakDate"]           = ("التاريخ", "Date"),
        ["BakSize"]           = ("الحجم (بايت)", "Size (bytes)"),
        ["BakDone"]           = ("تم حفظ النسخة الاحتياطية", "Backup saved"),
        ["BakSelect"]         = ("اختر نسخة أولاً", "Select a backup first"),
        ["BakConfirmRestore"] = ("ستستبدل قاعدة البيانات الحالية بهذه النسخة ويعاد تشغيل البرنامج. متابعة؟\n", "The current database will be replaced by this backup and the program will restart. Continue?\n"),
        ["DevDevices"]        = ("الأجهزة", "Devices"),
        ["DevNew"]            = ("جهاز جديد", "New Device"),
        ["DevDiscover"]       = ("البحث التلقائي", "Auto Discovery"),
        ["DevRestart"]        = ("إعادة تشغيل الخدمة", "Restart Service"),
        ["DevStatus"]         = ("الحالة", "Status"),
        ["DevDevice"]         = ("الجهاز", "Device"),
        ["DevProtocol"]       = ("البروتوكول", "Protocol"),
        ["DevPort"]           = ("المنفذ", "Port"),
        ["DevCodes"]          = ("الرموز", "Codes"),
        ["DevName"]           = ("اسم الجهاز", "Device Name"),
        ["DevMode"]           = ("طريقة الاتصال", "Connection Mode"),
        ["DevListen"]         = ("استماع (الجهاز يتصل بالبرنامج)", "Listen (the device connects)"),
        ["DevConnect"]        = ("البرنامج يتصل بالجهاز", "Connect to the device"),
        ["DevSerial"]         = ("منفذ تسلسلي COM", "Serial port (COM)"),
        ["DevLocalPort"]      = ("المنفذ المحلي", "Local Port"),
        ["DevRemoteIp"]       = ("عنوان IP للجهاز", "Device IP"),
        ["DevRemotePort"]     = ("منفذ الجهاز", "Device Port"),
        ["DevComPort"]        = ("منفذ COM", "COM Port"),
        ["DevBaud"]           = ("السرعة", "Baud Rate"),
        ["DevDataBits"]       = ("بتات البيانات", "Data Bits"),
        ["DevParity"]         = ("التكافؤ", "Parity"),
        ["DevParityNone"]     = ("بدون", "None"),
        ["DevParityEven"]     = ("زوجي", "Even"),
        ["DevParityOdd"]      = ("فردي", "Odd"),
        ["DevStopBits"]       = ("بتات التوقف", "Stop Bits"),
        ["DevMapping"]        = ("ربط الرموز", "Code Mapping"),
        ["DevCode"]           = ("رمز الجهاز", "Device Code"),
        ["DevUnknown"]        = ("الرموز غير المعروفة", "Unknown Codes"),
        ["DevRefresh"]        = ("تحديث", "Refresh"),
        ["DevUnknownCode"]    = ("الرمز", "Code"),
        ["DevSample"]         = ("قيمة مثال", "Sample Value"),
        ["DevTest"]           = ("التحليل", "Test"),
        ["DevTrace"]          = ("سجل الاتصال", "Connection Log"),
        ["DevSaveTrace"]      = ("حفظ السجل", "Save Log"),
        ["DevClearTrace"]     = ("مسح السجل", "Clear Log"),
        ["DevMap"]            = ("ربط", "Map"),
        ["DevNameRequired"]   = ("ادخل اسم الجهاز", "Enter the device name"),
        ["DevSaved"]          = ("تم حفظ الجهاز", "Device saved"),
        ["DevSelect"]         = ("اختر جهازاً أولاً", "Select a device first"),
        ["DevConfirmDelete"]  = ("حذف الجهاز؟\n", "Delete the device?\n"),
        ["DevRestarted"]      = ("عدد الأجهزة التي بدأت الاستقبال: ", "Receivers started: "),
        ["DevSelectTest"]     = ("اختر التحليل أولاً", "Choose the test first"),
        ["DevDriverMissing"]  = ("لا يوجد جهاز محفوظ بهذا الاسم", "No saved device has this name"),
        ["DevTraceSaved"]     = ("تم حفظ السجل", "Log saved"),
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
