/*
 * Turns one received HL7 v2 or ASTM text block into a single Hl7Message. Parse removes the block
 * framing characters and splits the text into lines. The first line picks the path: the ASTM
 * record handlers or the HL7 segment handlers. Every handler writes into the same message object.
 * Patient, sample and device fields are overwritten by later segments, while each result line is
 * appended to Results. The message is returned only if it passes IsValid at the end.
 */
using System;
using System.Globalization;

namespace VelroNo.Shared.Lis;

/// <summary>
/// Parses HL7 v2.3/v2.4 and ASTM messages sent by hematology analyzers.
/// Supports: MSH, PID, OBR, OBX segments + ASTM H/P/O/R records.
/// </summary>
public static class Hl7Parser
{
    /// <summary>
    /// Both formats are cut on this character, so index 0 is always the segment or record name. For
    /// every segment except MSH, field N sits at index N of the split.
    /// </summary>
    private const char FieldSep = '|';
    private const char CompSep = '^';

    /// <summary>Parses a full HL7/ASTM message and returns a structured result.</summary>
    public static Hl7Message? Parse(string raw)
    {
        // Null, empty or whitespace input returns null, the same outcome as a message that parses
        // but fails validation.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Replace removes the framing characters wherever they appear, not only at the ends,
        // before the text is trimmed.
        raw = raw.Replace(Hl7Framing.StartBlock.ToString(), string.Empty)
                 .Replace(Hl7Framing.EndBlock.ToString(), string.Empty)
                 .Trim();

        // Splitting on both CR and LF and dropping empty entries means CR, LF and CRLF endings all
        // yield exactly one entry per segment.
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return null;

        // The format is decided once, from the first line as it stands after trimming. Only a
        // first line beginning with "H|" takes the ASTM path; everything else is read as HL7.
        var msg = new Hl7Message();

        // Detect ASTM message (starts with H| record)
        if (lines[0].StartsWith("H|"))
        {
            ParseAstm(lines, msg);
        }
        else
        {
            ParseHl7(lines, msg);
        }

        // Callers therefore get null for both empty input and input that yielded nothing usable.
        return msg.IsValid ? msg : null;
    }

    private static void ParseHl7(string[] lines, Hl7Message msg)
    {
        foreach (var line in lines)
        {
            // Lines shorter than a segment name are skipped, because the range on the next line
            // would throw for them. Segments other than the four in the switch are ignored.
            if (line.Length < 3) continue;
            var seg = line[..3];
            switch (seg)
            {
                case "MSH": ParseMsh(line, msg); break;
                case "PID": ParsePid(line, msg); break;
                case "OBR": ParseObr(line, msg); break;
                case "OBX": ParseObx(line, msg); break;
            }
        }
    }

    private static void ParseAstm(string[] lines, Hl7Message msg)
    {
        foreach (var raw in lines)
        {
            if (raw.Length < 2) continue;
            // Strip leading STX/SOH control characters and spaces
            var line = raw.TrimStart('\x02', '\x01', ' ');
            // A line made only of control characters and spaces becomes empty and gets ' ', which
            // matches no case.
            var recType = line.Length > 0 ? line[0] : ' ';

            switch (recType)
            {
                case 'H': ParseAstmHeader(line, msg); break;
                case 'P': ParseAstmPatient(line, msg); break;
                case 'O': ParseAstmOrder(line, msg); break;
                case 'R': ParseAstmResult(line, msg); break;
                case 'Q': break; // ignore request records
            }
        }
    }

    private static void ParseAstmHeader(string line, Hl7Message msg)
    {
        // H|\^&|||GenRes|||||EU
        var f = line.Split(FieldSep);
        if (f.Length > 4 && f[4].Trim().Length > 0)
        {
            // For the sample header, f[4] is "GenRes", and only its first component becomes
            // DeviceId.
            var comps = f[4].Split(CompSep);
            msg.DeviceId = comps[0].Trim();
        }
    }

    private static void ParseAstmPatient(string line, Hl7Message msg)
    {
        // P|1||1234||Name^Surname||19800101|M
        var f = line.Split(FieldSep);
        // For the sample record, f[3] is "1234" and f[5] is "Name^Surname". PatientName becomes
        // "Surname Name", the second component first.
        if (f.Length > 3 && f[3].Trim().Length > 0)
            msg.PatientId = f[3].Trim();

        if (f.Length > 5 && f[5].Trim().Length > 0)
        {
            var comps = f[5].Split(CompSep);
            if (comps.Length >= 2)
                msg.PatientName = (comps[1] + " " + comps[0]).Trim();
            else
                msg.PatientName = f[5].Trim();
        }

        // A name falls back to the ID only when no name was found in this or an earlier P record.
        if (msg.PatientName.Length == 0 && msg.PatientId.Length > 0)
            msg.PatientName = msg.PatientId;
    }

    private static void ParseAstmOrder(string line, Hl7Message msg)
    {
        // O|1|Sample ID|...
        var f = line.Split(FieldSep);
        if (f.Length > 2 && f[2].Trim().Length > 0)
            msg.SampleId = f[2].Trim();

        // Fallback: if SampleId still empty, use PatientId
        if (msg.SampleId.Length == 0 && msg.PatientId.Length > 0)
            msg.SampleId = msg.PatientId;
    }

    private static void ParseAstmResult(string line, Hl7Message msg)
    {
        var f = line.Split(FieldSep);
        if (f.Length < 4) return;

        // Find test code and test name from the ^-separated components of f[2].
        var testComps = f[2].Split(CompSep);

        string testCode = string.Empty;
        string testName = string.Empty;

        // The first non-empty component becomes the code and the next non-empty one the name. For
        // "^^^WBC^White" the three empty components are skipped, the code is "WBC" and the name is
        // "White". With only "WBC" present, the name copies the code.
        int ci = 0;
        while (ci < testComps.Length)
        {
            var c = testComps[ci].Trim();
            if (c.Length == 0) { ci++; continue; }
            if (testCode.Length == 0) { testCode = c; ci++; continue; }
            if (testName.Length == 0) { testName = c; }
            break;
        }
        if (testName.Length == 0) testName = testCode;
        // Result records without a test code, or with a blank value, add nothing to Results.
        if (testCode.Length == 0) return;

        // f[3] = measurement value
        var value = f.Length > 3 ? f[3].Trim() : string.Empty;
        if (value.Length == 0) return;

        // f[4] = unit
        var unit = f.Length > 4 ? f[4].Trim() : string.Empty;

        // f[5] = reference range
        var refRange = f.Length > 5 ? f[5].Trim() : string.Empty;

        // f[6] = abnormal flag
        var flag = f.Length > 6 ? f[6].Trim() : string.Empty;

        msg.Results.Add(new Hl7Result
        {
            TestCode = testCode,
            TestName = testName,
            Value = value,
            Unit = unit,
            ReferenceRange = refRange,
            Flag = flag,
        });
    }

    // ── HL7 ──
    private static void ParseMsh(string line, Hl7Message msg)
    {
        // MSH|^~\&|SendingApp|SendingFacility|ReceivingApp|ReceivingFacility|timestamp||MessageType|...
        var f = line.Split(FieldSep);
        // Because MSH-1 is the separator itself, the split shifts by one, so f[3] holds the
        // sending facility. It is assigned even when blank, overwriting any earlier DeviceId.
        if (f.Length > 3) msg.DeviceId = f[3].Trim();
    }

    private static void ParsePid(string line, Hl7Message msg)
    {
        // PID|1||PatientID^^^Hospital||LastName^FirstName^Middle||DOB|Sex|...
        var f = line.Split(FieldSep);
        // Only the first component is kept, so "PatientID^^^Hospital" yields "PatientID".
        if (f.Length > 3 && f[3].Trim().Length > 0)
            msg.PatientId = f[3].Split(CompSep)[0].Trim();

        if (f.Length > 5 && f[5].Trim().Length > 0)
        {
            var comps = f[5].Split(CompSep);
            if (comps.Length >= 2)
                msg.PatientName = (comps[1] + " " + comps[0]).Trim();
            else
                msg.PatientName = f[5].Trim();
        }
        // Fallback: use PatientId if name still empty
        if (msg.PatientName.Length == 0 && msg.PatientId.Length > 0)
            msg.PatientName = msg.PatientId;
    }

    private static void ParseObr(string line, Hl7Message msg)
    {
        // OBR|1|OrderID^^FillerID|FillerOrderID|^^^WBC^...|...|SampleTime|...
        var f = line.Split(FieldSep);
        // Unlike PID, the whole field is kept, components included, so "OrderID^^FillerID" is
        // stored as is.
        if (f.Length > 2 && f[2].Trim().Length > 0)
            msg.SampleId = f[2].Trim();

        // Sample date — OBR-7 (index 7)
        if (f.Length > 7)
        {
            var dtStr = f[7].Trim();
            // Only the first eight characters are parsed, so a longer timestamp keeps its day and
            // loses the time of day. A value that does not parse leaves SampleDate untouched.
            if (dtStr.Length >= 8 && DateTime.TryParseExact(
                    dtStr.Substring(0, 8), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                msg.SampleDate = dt;
        }
    }

    private static void ParseObx(string line, Hl7Message msg)
    {
        // OBX|1|NM|WBC^WBC^2.16.840.1|1|4.1|11113^ISO+^99MDC|4.0-10.0|N|||F
        var f = line.Split(FieldSep);
        if (f.Length < 6) return;

        // f[0]="OBX" f[1]=setId f[2]=valueType f[3]=obsId f[4]=subId f[5]=value
        var obsId = f[3].Split(CompSep);
        var testCode = obsId.Length > 0 ? obsId[0].Trim() : string.Empty;
        var testName = obsId.Length > 1 ? obsId[1].Trim() : testCode;
        var value = f.Length > 5 ? f[5].Trim() : string.Empty;

        if (testCode.Length == 0 || value.Length == 0) return;

        // Unit, range and flag are kept as whole fields. In the sample, the unit is
        // "11113^ISO+^99MDC", the range "4.0-10.0" and the flag "N".
        var unit = f.Length > 6 ? f[6].Trim() : string.Empty;
        var refRange = f.Length > 7 ? f[7].Trim() : string.Empty;
        var flag = f.Length > 8 ? f[8].Trim() : string.Empty;

        msg.Results.Add(new Hl7Result
        {
            TestCode = testCode,
            TestName = testName,
            Value = value,
            Unit = unit,
            ReferenceRange = refRange,
            Flag = flag,
        });
    }
}
