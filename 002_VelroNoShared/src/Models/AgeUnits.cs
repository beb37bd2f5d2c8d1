/*
 * Arabic text names for the year, month and day age units.
 */
namespace VelroNo.Shared.Models;

public static class AgeUnits
{
    public const string Year  = "سنة";
    public const string Month = "شهر";
    public const string Day   = "يوم";
}
