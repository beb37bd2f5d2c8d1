/*
 * Uppercase codes for the blood, urine, stool and SFA visit kinds.
 */
namespace VelroNo.Shared.Models;

public static class VisitTypes
{
    public const string Blood = "BLOOD";
    public const string Urine = "URINE";
    public const string Stool = "STOOL";
    public const string Sfa   = "SFA";
}
