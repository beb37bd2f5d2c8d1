/*
 * Arabic action label strings for add, edit, delete and backup entries.
 */
namespace VelroNo.Shared.Models;

public static class ActionTypes
{
    public const string Add     = "اضافة";
    public const string Edit    = "تعديل";
    public const string Delete  = "حذف";
    public const string Backup  = "نسخ احتياطي";
}
