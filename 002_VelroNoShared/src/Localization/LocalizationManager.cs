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

        // -- قائمة الانتظار وإضافة مريض للانتظار --
        ["VisitType"]       = ("نوع الزيارة", "Visit Type"),
        ["QueueAdd"]        = ("اضافة", "Add"),

        // -- نافذة تغيير الرمز --
        ["ChangePin"]       = ("تغيير الرمز", "Change PIN"),

        // -- نافذة تعديل النتيجة --
        ["EditResult"]      = ("تعديل النتيجة", "Edit Result"),

        // -- نافذة النتيجة التلقائية --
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
        // ===== صفحات الرئيسية وأرشيف المرضى وسجل النشاطات والتقارير والمستخدمين والشروحات =====
        // -- سجل النشاطات --
        ["LogActionType"]           = ("نوع العملية", "Action type"),
        ["LogAll"]                  = ("الكل", "All"),
        ["LogAdd"]                  = ("اضافة", "Add"),
        ["LogEdit"]                 = ("تعديل", "Edit"),
        ["LogDelete"]               = ("حذف", "Delete"),
        ["LogBackup"]               = ("نسخ احتياطي", "Backups"),
        ["LogRefresh"]              = ("تحديث", "Refresh"),
        ["LogTime"]                 = ("الوقت", "Time"),
        ["LogType"]                 = ("النوع", "Type"),
        ["LogDescription"]          = ("الوصف", "Description"),
        ["LogLoadError"]            = ("خطأ في قراءة السجل: ", "Error reading the log: "),
        // -- الصفحة الرئيسية --
        ["DashTodayVisits"]         = ("زيارات اليوم", "Today's Visits"),
        ["DashMonthVisits"]         = ("زيارات الشهر", "This Month's Visits"),
        ["DashAbnormal"]            = ("النتائج غير الطبيعية", "Abnormal Results"),
        ["DashTodayIncome"]         = ("دخل اليوم", "Today's Income"),
        ["DashMonthIncome"]         = ("دخل الشهر", "This Month's Income"),
        ["DashDaily"]               = ("الزيارات خلال 7 أيام", "Visits, Last 7 Days"),
        ["DashMonthly"]             = ("الزيارات خلال 6 أشهر", "Visits, Last 6 Months"),
        ["DashRecent"]              = ("آخر الزيارات", "Recent Visits"),
        ["DashVisitNo"]             = ("رقم الزيارة", "Visit No."),
        ["DashDate"]                = ("التاريخ", "Date"),
        ["DashLoadError"]           = ("خطأ في قراءة الأرقام: ", "Error reading the figures: "),
        // -- أرشيف المرضى --
        ["HistSearch"]              = ("بحث بالاسم أو الهاتف أو الطبيب", "Search by name, phone or doctor"),
        ["HistEditPatient"]         = ("تعديل المريض", "Edit Patient"),
        ["HistDeletePatient"]       = ("حذف المريض", "Delete Patient"),
        ["HistVisits"]              = ("الزيارات", "Visits"),
        ["HistLastVisit"]           = ("آخر زيارة", "Last Visit"),
        ["HistPrintReport"]         = ("طباعة التقرير", "Print Report"),
        ["HistPrintInvoice"]        = ("طباعة الفاتورة", "Print Invoice"),
        ["HistDeleteVisit"]         = ("حذف الزيارة", "Delete Visit"),
        ["HistSaveTime"]            = ("حفظ الوقت", "Save Time"),
        ["HistSampleTime"]          = ("وقت السحب", "Drawn At"),
        ["HistDeleteResult"]        = ("حذف النتيجة", "Delete Result"),
        ["HistTest"]                = ("التحليل", "Test"),
        ["HistResult"]              = ("النتيجة", "Result"),
        ["HistUnit"]                = ("الوحدة", "Unit"),
        ["HistRange"]               = ("المرجع", "Reference"),
        ["HistTestHistory"]         = ("تاريخ تحليل", "Test history"),
        ["HistError"]               = ("خطأ: ", "Error: "),
        ["HistSelectPatient"]       = ("اختر مريضاً أولاً", "Select a patient first"),
        ["HistSelectVisit"]         = ("اختر زيارة أولاً", "Select a visit first"),
        ["HistSelectResult"]        = ("اختر نتيجة تحليل أولاً", "Select a test result first"),
        ["HistConfirmDeletePatient"]= ("حذف المريض مع كل زياراته ونتائجه وفواتيره؟", "Delete the patient with all visits, results and invoices?"),
        ["HistConfirmDeleteVisit"]  = ("حذف الزيارة مع نتائجها وفاتورتها؟", "Delete the visit with its results and invoice?"),
        ["HistConfirmDeleteResult"] = ("حذف هذه النتيجة؟", "Delete this result?"),
        ["HistNoResults"]           = ("لا توجد نتائج لهذه الزيارة", "This visit has no results"),
        ["HistNoInvoice"]           = ("لا توجد فاتورة لهذه الزيارة", "This visit has no invoice"),
        // -- التقارير --
        ["RepToday"]                = ("تقرير اليوم", "Today's Report"),
        ["RepMonth"]                = ("تقرير الشهر", "This Month's Report"),
        ["RepFrom"]                 = ("من", "From"),
        ["RepTo"]                   = ("إلى", "To"),
        ["RepRange"]                = ("تقرير الفترة", "Period Report"),
        ["RepPdf"]                  = ("تصدير PDF", "Export PDF"),
        ["RepExcel"]                = ("تصدير Excel", "Export Excel"),
        ["RepCsv"]                  = ("تصدير CSV", "Export CSV"),
        ["RepTopTests"]             = ("أكثر التحاليل طلباً", "Most Requested Tests"),
        ["RepTimes"]                = ("عدد المرات", "Times"),
        ["RepVisits"]               = ("عدد الزيارات", "Visits"),
        ["RepPatients"]             = ("عدد المرضى", "Patients"),
        ["RepBlood"]                = ("زيارات الدم", "Blood Visits"),
        ["RepUrine"]                = ("زيارات البول", "Urine Visits"),
        ["RepStool"]                = ("زيارات البراز", "Stool Visits"),
        ["RepTests"]                = ("مجموع التحاليل", "Total Tests"),
        ["RepAbnormal"]             = ("النتائج الشاذة", "Abnormal Results"),
        ["RepInvoices"]             = ("عدد الفواتير", "Invoices"),
        ["RepGross"]                = ("المجموع قبل الخصم", "Before Discount"),
        ["RepDiscount"]             = ("مجموع الخصم", "Discounts"),
        ["RepDue"]                  = ("المبلغ المستحق", "Amount Due"),
        ["RepPaid"]                 = ("المبلغ المدفوع", "Amount Paid"),
        ["RepRemaining"]            = ("المبلغ المتبقي", "Remaining"),
        ["RepPickDates"]            = ("اختر تاريخ البداية وتاريخ النهاية", "Choose both the start and the end date"),
        ["RepSavedTo"]              = ("تم حفظ الملف في:", "The file was saved to:"),
        ["RepError"]                = ("خطأ في التقرير: ", "Report error: "),
        // -- إدارة المستخدمين --
        ["UsrFullName"]             = ("الاسم الكامل", "Full Name"),
        ["UsrUsername"]             = ("اسم الدخول", "Username"),
        ["UsrPassword"]             = ("كلمة المرور", "Password"),
        ["UsrRole"]                 = ("الصلاحية", "Role"),
        ["UsrAdmin"]                = ("مدير", "Admin"),
        ["UsrStaff"]                = ("موظف", "Staff"),
        ["UsrNewPassword"]          = ("كلمة المرور الجديدة", "New Password"),
        ["UsrChangePassword"]       = ("تغيير كلمة المرور", "Change Password"),
        ["UsrToggle"]               = ("تفعيل / تعطيل", "Activate / Deactivate"),
        ["UsrActive"]               = ("فعال", "Active"),
        ["UsrCreated"]              = ("تاريخ الإنشاء", "Created"),
        ["UsrSelectUser"]           = ("اختر مستخدماً أولاً", "Select a user first"),
        ["UsrAdded"]                = ("تمت إضافة المستخدم", "User added"),
        ["UsrPasswordChanged"]      = ("تم تغيير كلمة المرور", "Password changed"),
        ["UsrActivated"]            = ("تم تفعيل المستخدم", "User activated"),
        ["UsrDeactivated"]          = ("تم تعطيل المستخدم", "User deactivated"),
        ["UsrConfirmDelete"]        = ("حذف هذا المستخدم؟", "Delete this user?"),
        ["UsrDeleted"]              = ("تم حذف المستخدم", "User deleted"),
        ["UsrErrFullName"]          = ("ادخل الاسم الكامل", "Enter the full name"),
        ["UsrErrUsername"]          = ("ادخل اسم الدخول", "Enter the username"),
        ["UsrErrShortPassword"]     = ("كلمة المرور يجب أن تكون 4 أحرف على الأقل", "The password must be at least 4 characters"),
        ["UsrErrTaken"]             = ("اسم الدخول مستخدم من قبل", "The username is already taken"),
        ["UsrErrNotFound"]          = ("المستخدم غير موجود", "User not found"),
        ["UsrErrLastAdmin"]         = ("لا يمكن حذف المدير الوحيد", "The only admin cannot be deleted"),
        // -- الشروحات --
        ["TutHome"]                 = ("الصفحة الرئيسية", "Home Page"),
        ["TutHomeBody"]             = ("تعرض أرقام اليوم والشهر والدخل ورسماً لعدد الزيارات، وآخر الزيارات. اضغط أي مربع للانتقال إلى صفحته.", "Shows today's and this month's figures, income, visit charts and the latest visits. Press any tile to open its page."),
        ["TutBloodBody"]            = ("اكتب اسم المريض وعمره وجنسه، انقر مرتين على التحاليل لإضافتها، ادخل النتائج ثم اضغط حفظ وطباعة. تُقارن النتائج بالمرجع تلقائياً وتظهر الفاتورة بعد الحفظ.", "Enter the patient's name, age and gender, double-click tests to add them, type the results and press Save & Print. Results are checked against the ranges and the invoice follows the save."),
        ["TutUrineBody"]            = ("ادخل بيانات المريض، غيّر الحقول التي تختلف عن القيم الطبيعية، ثم احفظ واطبع التقرير.", "Enter the patient's data, change the fields that differ from the normal values, then save and print the report."),
        ["TutStoolBody"]            = ("مثل صفحة البول: بيانات المريض ثم الفحص العياني والمجهري والطفيليات، ثم الحفظ والطباعة.", "As on the urine page: the patient's data, then the macroscopic, microscopic and parasite findings, then save and print."),
        ["TutSfaBody"]              = ("ادخل بيانات المريض وقيم الفحص ثم احفظ واطبع التقرير.", "Enter the patient's data and the findings, then save and print the report."),
        ["TutWaitingBody"]          = ("أرسل المريض للانتظار من صفحة التحليل، ثم اضغط إدخال لفتح الصفحة وبياناته معبأة عندما تجهز النتائج.", "Send a patient to the queue from a test page, then press Enter to open the page with the patient filled in when the results are ready."),
        ["TutHistoryBody"]          = ("ابحث عن المريض، اختر زيارة لرؤية نتائجها، وعدّل أو احذف، وأعد طباعة التقرير والفاتورة، واعرض تاريخ أي تحليل للمريض.", "Search for a patient, pick a visit to see its results, edit or delete, print the report and invoice again, and see the history of any test."),
        ["TutReportsBody"]          = ("اختر تقرير اليوم أو الشهر أو فترة من تاريخ إلى تاريخ، ثم صدّره PDF أو Excel أو CSV.", "Choose today's, this month's or a from-to report, then export it as PDF, Excel or CSV."),
        ["TutActivityBody"]         = ("يعرض كل عملية إضافة وتعديل وحذف ونسخ احتياطي مع وقتها، ويمكن تصفيته حسب النوع.", "Lists every add, edit, delete and backup with its time; filter it by type."),
        ["TutSettingsBody"]         = ("بيانات المختبر وإعدادات الطباعة والتحاليل وأسعارها والمراجع ورمز المدير واللغة.", "Lab details, print settings, tests and prices, reference ranges, the admin PIN and the language."),
        ["TutBackupBody"]           = ("خذ نسخة الآن أو استرجع نسخة سابقة؛ يأخذ البرنامج نسخة يومية ونسخة عند الإغلاق.", "Back up now or restore an earlier copy; the program also keeps a daily copy and one on exit."),
        ["TutDevicesBody"]          = ("أضف أجهزة التحليل وطريقة اتصالها، واربط رموزها بالتحاليل، وراقب سجل الاتصال.", "Add the analyzers and how they connect, map their codes to tests, and watch the connection log."),
        ["TutUsersBody"]            = ("للمدير: أضف مستخدماً بصلاحية، غيّر كلمة المرور، فعّل أو عطّل، أو احذف.", "For the admin: add a user with a role, change a password, activate or deactivate, or delete."),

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
