/*
 * Integer result flags. Evaluate returns Low, Normal or High, never Abnormal.
 */
namespace VelroNo.Shared.Models;

public static class AbnormalFlags
{
    public const int Low     = -1;
    public const int Normal  =  0;
    public const int High    =  1;
    public const int Abnormal = 2;
}
