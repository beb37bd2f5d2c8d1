/*
 * Role name strings for the two user roles, Admin and Staff.
 */
namespace VelroNo.Shared.Models;

public static class UserRoles
{
    public const string Admin = "Admin";
    public const string Staff = "Staff";
}
