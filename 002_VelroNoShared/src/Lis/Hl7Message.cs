/*
 * Holds the contents of one HL7 message: patient and sample identity, plus a list of result rows
 * with code, name, value, unit, range and flag.
 */
using System.Collections.Generic;

namespace VelroNo.Shared.Lis;

public class Hl7Result
{
    public string TestCode { get; set; } = string.Empty;
    public string TestName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string ReferenceRange { get; set; } = string.Empty;
    public string Flag { get; set; } = string.Empty; // N=Normal, H=High, L=Low, A=Abnormal
}

public class Hl7Message
{
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string SampleId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the local time the object was created, unless a sample date is assigned.
    /// </summary>
    public System.DateTime SampleDate { get; set; } = System.DateTime.Now;
    public string DeviceId { get; set; } = string.Empty;
    public List<Hl7Result> Results { get; set; } = new();
    /// <summary>
    /// Only the result count decides validity; patient and sample fields are ignored.
    /// </summary>
    public bool IsValid => Results.Count > 0;
}
