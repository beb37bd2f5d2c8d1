/*
 * Seeds and tops up the table of lab test definitions from one hard-coded list. BuildDefaultTests
 * builds that list through the Num and Txt helpers, which fix the test type and blank out the
 * fields that do not apply to it. SeedIfEmpty inserts the whole list only into an empty table.
 * AddMissingTests compares by name, inserts only the entries the database lacks and also rewrites
 * the stored normal text of the tests it lists, so it can run on a populated database without
 * touching other rows. Each public method opens, saves and disposes its own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelroNo.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace VelroNo.Shared.Database
{
    /// <summary>
    /// Holds no state of its own: every call works on a new context and a newly built list, so the
    /// two public methods can be called repeatedly and in any order.
    /// </summary>
    public static class SeedService
    {
        /// <summary>
        /// Does nothing once the table holds any row at all, even a single one, so a partly filled
        /// table stays partly filled; AddMissingTests is the method that fills such gaps by name.
        /// </summary>
        public static void SeedIfEmpty()
        {
            // The context lives only for this call; the using declaration disposes it when the
            // method returns, including on the early return below.
            using var db = new VelroNoDbContext();
            // Any() only asks the database whether a row exists, without loading any rows.
            if (db.TestsConfig.Any()) return;

            // A fresh list on each call, so the added entities are new, untracked objects that
            // this context can insert.
            var tests = BuildDefaultTests();
            db.TestsConfig.AddRange(tests);
            // One SaveChanges inserts every default test together.
            db.SaveChanges();
        }

        /// <summary>يضيف أي تحاليل جديدة غير موجودة في قاعدة البيانات (للتحديثات مع الحفاظ على البيانات)</summary>
        public static int AddMissingTests()
        {
            // One context serves both the inserts and the corrections below, so a single
            // SaveChanges persists both.
            using var db = new VelroNoDbContext();
            // Only the names are loaded. The HashSet uses the default ordinal, case-sensitive
            // string comparison, so a stored "wbc" would not match the default "WBC", and the
            // default would then be added as a new row.
            var existing = db.TestsConfig.Select(t => t.Name).ToHashSet();
            // Matching is by Name alone: a stored test with the same name but a different range,
            // unit or category is left as it is and is not re-added. Example: if the table holds
            // only WBC and HGB, every other default entry lands in toAdd.
            var toAdd = BuildDefaultTests().Where(t => !existing.Contains(t.Name)).ToList();

            // تصحيح قيم Blood Group ABO القديمة الخاطئة
            var fixMap = new Dictionary<string, string>
            {
                { "Blood Group ABO", "" }
            };
            // Corrected rows are counted apart from added ones because the return value reports
            // only additions.
            int fixed_ = 0;
            // Each entry maps a test name to the NormalText that row must have; adding a pair here
            // extends the correction to another test.
            foreach (var kvp in fixMap)
            {
                // The filter skips a row whose text already equals the target, so a repeated call
                // finds nothing to fix and does not count it again. FirstOrDefault corrects at
                // most one row per name per call. The query is tracked, so the assignment on the
                // next line is picked up by SaveChanges.
                var t = db.TestsConfig.FirstOrDefault(t => t.Name == kvp.Key && t.NormalText != kvp.Value);
                if (t != null) { t.NormalText = kvp.Value; fixed_++; }
            }

            // Nothing to insert and nothing to correct: return without writing to the database.
            if (toAdd.Count == 0 && fixed_ == 0) return 0;
            if (toAdd.Count > 0) db.TestsConfig.AddRange(toAdd);
            // Past the early return, at least one of the two counts is above zero, so this one
            // save writes the inserts and the corrections together.
            if (toAdd.Count > 0 || fixed_ > 0) db.SaveChanges();
            // Reports inserted tests only. A call that only corrected a row still saves but
            // returns 0, so this value cannot tell a correction apart from a call that did
            // nothing.
            return toAdd.Count;
        }

        /// <summary>
        /// Builds a numeric test: min and max become RMin and RMax, and NormalText stays empty.
        /// Example: Num("HGB","Hematology","CBC",11,16,"g/dL") yields RMin 11, RMax 16, Unit "g/dL"
        /// and TestType "Numeric".
        /// </summary>
        private static TestConfig Num(string name, string category, string sub,
            double min, double max, string unit) => new()
        {
            Name = name, Category = category, SubGroup = sub,
            TestType = "Numeric", RMin = min, RMax = max,
            NormalText = string.Empty, Unit = unit
        };

        /// <summary>
        /// Builds a text test: the expected result goes to NormalText, RMin and RMax are both 0 and
        /// Unit is empty. A reader of these rows therefore tells the two kinds apart by TestType,
        /// not by the range.
        /// </summary>
        private static TestConfig Txt(string name, string category, string sub,
            string normalText) => new()
        {
            Name = name, Category = category, SubGroup = sub,
            TestType = "Text", RMin = 0, RMax = 0,
            NormalText = normalText, Unit = string.Empty
        };

        /// <summary>
        /// Returns a new list on each call, grouped by Category and SubGroup as laid out below;
        /// entities reach AddRange in this order. Names are the keys AddMissingTests matches on, so
        /// renaming an entry makes it count as missing and adds a second row under the new name.
        /// Sex-specific reference values are separate entries whose names end in Male or Female,
        /// each with its own range.
        /// </summary>
        private static List<TestConfig> BuildDefaultTests() => new()
        {
            // ── CBC ──
            Num("WBC","Hematology","CBC",4,11,"x10^9/L"),
            Num("LYM%","Hematology","CBC",20,40,"%"),
            Num("MID%","Hematology","CBC",1,15,"%"),
            Num("NEUT%","Hematology","CBC",50,70,"%"),
            Num("MON%","Hematology","CBC",2,10,"%"),
            Num("EOS%","Hematology","CBC",0,5,"%"),
            Num("BAS%","Hematology","CBC",0,1,"%"),
            Num("LYM#","Hematology","CBC",0.6,4.1,"x10^9/L"),
            Num("MID#","Hematology","CBC",0.1,1.8,"x10^9/L"),
            Num("NEUT#","Hematology","CBC",2,7.8,"x10^9/L"),
            Num("MON#","Hematology","CBC",0.2,0.8,"x10^9/L"),
            Num("EOS#","Hematology","CBC",0.02,0.5,"x10^9/L"),
            Num("BAS#","Hematology","CBC",0,0.1,"x10^9/L"),
            Num("RBC","Hematology","CBC",3.5,5.5,"x10^12/L"),
            Num("HGB","Hematology","CBC",11,16,"g/dL"),
            Num("HCT","Hematology","CBC",36,48,"%"),
            Num("MCV","Hematology","CBC",80,99,"fL"),
            Num("MCH","Hematology","CBC",26,32,"pg"),
            Num("MCHC","Hematology","CBC",32,36,"g/dL"),
            Num("RDW-SD","Hematology","CBC",37,54,"fL"),
            Num("RDW-CV","Hematology","CBC",11.5,14.5,"%"),
            Num("PLT","Hematology","CBC",150,450,"x10^9/L"),
            Num("MPV","Hematology","CBC",7.4,10.4,"fL"),
            Num("PDW","Hematology","CBC",10,17,"%"),
            Num("PCT","Hematology","CBC",0.1,0.28,"%"),
            Num("P-LCR","Hematology","CBC",13,43,"%"),
            // ── ESR ──
            Num("ESR Male","Hematology","ESR",0,15,"mm/hr"),
            Num("ESR Female","Hematology","ESR",0,20,"mm/hr"),
            // ── Coagulation ──
            Num("PT","Hematology","Coagulation",11,13.5,"sec"),
            Num("PTT","Hematology","Coagulation",25,35,"sec"),
            Num("INR","Hematology","Coagulation",0.8,1.2,""),
            Num("Fibrinogen","Hematology","Coagulation",200,400,"mg/dL"),
            Num("D-Dimer","Hematology","Coagulation",0,0.5,"ug/mL"),
            Num("Bleeding Time","Hematology","Coagulation",2,7,"min"),
            Num("Clotting Time","Hematology","Coagulation",4,10,"min"),
            // ── Special Tests ──
            Num("Reticulocytes","Hematology","Special Tests",0.5,2.5,"%"),
            Txt("Blood Group ABO","Hematology","Special Tests",""),
            Txt("Rh Factor","Hematology","Special Tests","Positive"),
            Txt("Sickling Test","Hematology","Special Tests","Negative"),
            Txt("G6PD","Hematology","Special Tests","Normal"),
            Txt("Coombs Test Direct","Hematology","Special Tests","Negative"),
            Txt("Coombs Test Indirect","Hematology","Special Tests","Negative"),
            // ── LFT ──
            Num("Total Bilirubin","Biochemistry","LFT - Liver Function",0.2,1.2,"mg/dL"),
            Num("Direct Bilirubin","Biochemistry","LFT - Liver Function",0,0.3,"mg/dL"),
            Num("Indirect Bilirubin","Biochemistry","LFT - Liver Function",0.2,0.9,"mg/dL"),
            Num("ALT SGPT","Biochemistry","LFT - Liver Function",7,56,"U/L"),
            Num("AST SGOT","Biochemistry","LFT - Liver Function",10,40,"U/L"),
            Num("ALP","Biochemistry","LFT - Liver Function",44,147,"U/L"),
            Num("GGT","Biochemistry","LFT - Liver Function",8,61,"U/L"),
            Num("Total Protein","Biochemistry","LFT - Liver Function",6,8.3,"g/dL"),
            Num("Albumin","Biochemistry","LFT - Liver Function",3.5,5,"g/dL"),
            Num("Globulin","Biochemistry","LFT - Liver Function",2,3.5,"g/dL"),
            // ── RFT ──
            Num("Urea","Biochemistry","RFT - Renal Function",15,45,"mg/dL"),
            Num("Creatinine Male","Biochemistry","RFT - Renal Function",0.7,1.2,"mg/dL"),
            Num("Creatinine Female","Biochemistry","RFT - Renal Function",0.5,1.1,"mg/dL"),
            Num("Uric Acid Male","Biochemistry","RFT - Renal Function",3.4,7,"mg/dL"),
            Num("Uric Acid Female","Biochemistry","RFT - Renal Function",2.4,6,"mg/dL"),
            Num("eGFR","Biochemistry","RFT - Renal Function",60,120,"mL/min"),
            Num("Sodium Na","Biochemistry","RFT - Electrolytes",136,145,"mEq/L"),
            Num("Potassium K","Biochemistry","RFT - Electrolytes",3.5,5.1,"mEq/L"),
            Num("Chloride Cl","Biochemistry","RFT - Electrolytes",98,107,"mEq/L"),
            Num("Calcium Ca","Biochemistry","RFT - Electrolytes",8.5,10.5,"mg/dL"),
            Num("Magnesium Mg","Biochemistry","RFT - Electrolytes",1.7,2.2,"mg/dL"),
            Num("Phosphorus P","Biochemistry","RFT - Electrolytes",2.5,4.5,"mg/dL"),
            // ── Lipids ──
            Num("Total Cholesterol","Biochemistry","Lipid Profile",0,200,"mg/dL"),
            Num("Triglycerides","Biochemistry","Lipid Profile",0,150,"mg/dL"),
            Num("HDL Cholesterol","Biochemistry","Lipid Profile",40,999,"mg/dL"),
            Num("LDL Cholesterol","Biochemistry","Lipid Profile",0,100,"mg/dL"),
            Num("VLDL Cholesterol","Biochemistry","Lipid Profile",0,30,"mg/dL"),
            // ── Diabetes ──
            Num("Fasting Blood Sugar","Biochemistry","Diabetes",70,110,"mg/dL"),
            Num("Random Blood Sugar","Biochemistry","Diabetes",70,140,"mg/dL"),
            Num("2h Post Prandial","Biochemistry","Diabetes",70,140,"mg/dL"),
            Num("HbA1c","Biochemistry","Diabetes",0,5.7,"%"),
            Num("Insulin Fasting","Biochemistry","Diabetes",2.6,24.9,"uIU/mL"),
            // ── Cardiac ──
            Num("Troponin I","Biochemistry","Cardiac Enzymes",0,0.04,"ng/mL"),
            Num("Troponin T","Biochemistry","Cardiac Enzymes",0,0.014,"ng/mL"),
            Num("CK-MB","Biochemistry","Cardiac Enzymes",0,25,"U/L"),
            Num("CK Total","Biochemistry","Cardiac Enzymes",22,198,"U/L"),
            Num("LDH","Biochemistry","Cardiac Enzymes",140,280,"U/L"),
            // ── Pancreatic ──
            Num("Amylase","Biochemistry","Pancreatic Enzymes",25,125,"U/L"),
            Num("Lipase","Biochemistry","Pancreatic Enzymes",10,140,"U/L"),
            // ── Vitamins ──
            Num("Vitamin D 25-OH","Biochemistry","Vitamins",30,100,"ng/mL"),
            Num("Vitamin B12","Biochemistry","Vitamins",200,900,"pg/mL"),
            Num("Folate","Biochemistry","Vitamins",3,17,"ng/mL"),
            // ── Iron Studies ──
            Num("Serum Iron Male","Biochemistry","Iron Studies",65,176,"ug/dL"),
            Num("Serum Iron Female","Biochemistry","Iron Studies",50,170,"ug/dL"),
            Num("TIBC","Biochemistry","Iron Studies",240,450,"ug/dL"),
            Num("Ferritin Male","Biochemistry","Iron Studies",30,400,"ng/mL"),
            Num("Ferritin Female","Biochemistry","Iron Studies",15,150,"ng/mL"),
            Num("Transferrin Saturation","Biochemistry","Iron Studies",20,50,"%"),
            // ── Thyroid ──
            Num("TSH","Hormones","Thyroid",0.4,4,"uIU/mL"),
            Num("Free T3","Hormones","Thyroid",2.3,4.2,"pg/mL"),
            Num("Free T4","Hormones","Thyroid",0.89,1.76,"ng/dL"),
            Num("Total T3","Hormones","Thyroid",80,200,"ng/dL"),
            Num("Total T4","Hormones","Thyroid",5,12,"ug/dL"),
            Num("Anti-TPO","Hormones","Thyroid",0,34,"IU/mL"),
            // ── Reproductive Hormones ──
            Num("LH Male","Hormones","Reproductive",1.7,8.6,"IU/L"),
            Num("LH Female","Hormones","Reproductive",1.2,95,"IU/L"),
            Num("FSH Male","Hormones","Reproductive",1.5,12.4,"IU/L"),
            Num("FSH Female","Hormones","Reproductive",1.79,134,"IU/L"),
            Num("HCG","Hormones","Reproductive",0,5,"mIU/mL"),
            Num("Prolactin Male","Hormones","Reproductive",2,18,"ng/mL"),
            Num("Prolactin Female","Hormones","Reproductive",2,29,"ng/mL"),
            Num("Testosterone Male","Hormones","Reproductive",300,1000,"ng/dL"),
            Num("Testosterone Female","Hormones","Reproductive",15,70,"ng/dL"),
            Num("Estradiol E2","Hormones","Reproductive",20,350,"pg/mL"),
            Num("Progesterone","Hormones","Reproductive",0.1,25,"ng/mL"),
            Num("Beta-HCG","Hormones","Reproductive",0,5,"mIU/mL"),
            Txt("Pregnancy Test","Hormones","Reproductive","Negative"),
            // ── Adrenal ──
            Num("Cortisol AM","Hormones","Adrenal",6.2,19.4,"ug/dL"),
            Num("Cortisol PM","Hormones","Adrenal",2.3,11.9,"ug/dL"),
            // ── SFA ──
            Num("SFA Volume","SFA","Physical",1.5,6,"mL"),
            Txt("SFA Color","SFA","Physical","Gray-White"),
            Txt("SFA Liquefaction Time","SFA","Physical","Within 30 min"),
            Txt("SFA Viscosity","SFA","Physical","Normal"),
            Num("SFA pH","SFA","Physical",7.2,8,""),
            Num("SFA Sperm Concentration","SFA","Sperm Count",15,250,"million/mL"),
            Num("SFA Total Sperm Count","SFA","Sperm Count",39,900,"million"),
            Num("SFA Progressive Motility","SFA","Motility",32,100,"%"),
            Num("SFA Total Motility","SFA","Motility",40,100,"%"),
            Num("SFA Non-Progressive Motility","SFA","Motility",0,20,"%"),
            Num("SFA Immotile Sperm","SFA","Motility",0,60,"%"),
            Num("SFA Normal Morphology","SFA","Morphology",4,100,"%"),
            Num("SFA Vitality","SFA","Morphology",58,100,"%"),
            Txt("SFA Pus Cells","SFA","Microscopy","Nil"),
            Txt("SFA RBCs","SFA","Microscopy","Nil"),
            Txt("SFA Agglutination","SFA","Microscopy","Nil"),
            // ── CRP & Markers ──
            Txt("CRP Qualitative","Immunology","Inflammatory Markers","Negative"),
            Num("CRP Quantitative","Immunology","Inflammatory Markers",0,6,"mg/L"),
            Num("RF","Immunology","Inflammatory Markers",0,14,"IU/mL"),
            Num("ASO Titre","Immunology","Inflammatory Markers",0,200,"IU/mL"),
            Txt("ANA","Immunology","Autoimmune","Negative"),
            Num("Anti-dsDNA","Immunology","Autoimmune",0,30,"IU/mL"),
            // ── Hepatitis Serology ──
            Txt("HBsAg","Serology","Hepatitis","Negative"),
            Txt("Anti-HBs","Serology","Hepatitis","Negative"),
            Txt("Anti-HCV","Serology","Hepatitis","Negative"),
            // ── STI Serology ──
            Txt("VDRL","Serology","STI Panel","Non-Reactive"),
            Txt("HIV 1 and 2","Serology","STI Panel","Non-Reactive"),
            // ── Widal Test ──
            Num("Widal S.Typhi O","Serology","Widal Test",0,80,"Titre"),
            Num("Widal S.Typhi H","Serology","Widal Test",0,80,"Titre"),
            Num("Widal S.Para AH","Serology","Widal Test",0,80,"Titre"),
            Num("Widal S.Para BH","Serology","Widal Test",0,80,"Titre"),
            // ── Brucella ──
            Txt("Brucella IgG","Serology","Brucella","Negative"),
            Txt("Brucella IgM","Serology","Brucella","Negative"),
            Txt("Rose Bengal Test","Serology","Brucella","Negative"),
            // ── H.Pylori ──
            Txt("H.Pylori IgG","Serology","H.Pylori","Negative"),
            Txt("H.Pylori Ag Stool","Serology","H.Pylori","Negative"),
            // ── TORCH ──
            Txt("Toxoplasma IgG","Serology","TORCH","Negative"),
            Txt("Toxoplasma IgM","Serology","TORCH","Negative"),
            Txt("Rubella IgG","Serology","TORCH","Negative"),
            Txt("Rubella IgM","Serology","TORCH","Negative"),
            Txt("CMV IgG","Serology","TORCH","Negative"),
            Txt("CMV IgM","Serology","TORCH","Negative"),
            Txt("HSV IgG","Serology","TORCH","Negative"),
            Txt("HSV IgM","Serology","TORCH","Negative"),
            // ── Tumor Markers ──
            Num("PSA Total","Tumor Markers","Prostate",0,4,"ng/mL"),
            Num("PSA Free","Tumor Markers","Prostate",0,1,"ng/mL"),
            Num("CEA","Tumor Markers","GI and Lung",0,5,"ng/mL"),
            Num("AFP","Tumor Markers","Liver and GI",0,8.1,"ng/mL"),
            Num("CA 125","Tumor Markers","Ovarian",0,35,"U/mL"),
            Num("CA 15-3","Tumor Markers","Breast",0,30,"U/mL"),
            Num("CA 19-9","Tumor Markers","Pancreatic",0,37,"U/mL"),
        };
    }
}
