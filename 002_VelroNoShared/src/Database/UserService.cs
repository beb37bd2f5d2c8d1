/*
 * Manages user accounts and the signed-in user. Login stores the matching active row in the static
 * CurrentUser, which every instance shares and which IsAdmin and IsLoggedIn read until Logout
 * clears it. Each of the other methods opens a short-lived context and reports validation failures
 * as a false flag with a message. Passwords are saved as a PBKDF2 string that carries its own
 * iteration count and salt; VerifyPassword also accepts the unsalted SHA-256 hex form that Hash
 * produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VelroNo.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace VelroNo.Shared.Database
{
    public class UserService
    {
        private VelroNoDbContext CreateContext() => new VelroNoDbContext();

        /// <summary>
        /// The row is loaded with AsNoTracking and is a snapshot: deactivating the user or changing
        /// the role later does not update it until the next Login.
        /// </summary>
        public static AppUser? CurrentUser { get; private set; }
        public static bool IsAdmin  => CurrentUser?.Role == "Admin";
        public static bool IsLoggedIn => CurrentUser != null;

        public bool Login(string username, string password)
        {
            using var db = CreateContext();
            // The username is trimmed and the password is not; an inactive account fails exactly
            // like an unknown one.
            var user = db.AppUsers.AsNoTracking().FirstOrDefault(u => u.Username == username.Trim() && u.IsActive);
            if (user == null) return false;
            if (!VerifyPassword(password, user.PasswordHash)) return false;
            CurrentUser = user;
            return true;
        }

        public static void Logout() => CurrentUser = null;

        public List<AppUser> GetAll()
        {
            using var db = CreateContext();
            return db.AppUsers.AsNoTracking()
                     .OrderBy(u => u.Role).ThenBy(u => u.FullName)
                     .ToList();
        }

        public AppUser? GetById(int id)
        {
            using var db = CreateContext();
            return db.AppUsers.AsNoTracking().FirstOrDefault(u => u.Id == id);
        }

        public (bool success, string message) AddUser(string fullName, string username, string password, string role)
        {
            if (string.IsNullOrWhiteSpace(fullName))  return (false, "ادخل الاسم الكامل");
            if (string.IsNullOrWhiteSpace(username)) return (false, "ادخل اسم الدخول");
            // Length counts the password as typed, spaces included; a null password throws here.
            if (password.Length < 4)                 return (false, "كلمة المرور يجب أن تكون 4 أحرف على الأقل");
            using var db = CreateContext();
            if (db.AppUsers.Any(u => u.Username == username.Trim())) return (false, "اسم الدخول مستخدم من قبل");
            db.AppUsers.Add(new AppUser
            {
                FullName   = fullName.Trim(),
                Username   = username.Trim(),
                PasswordHash = HashPassword(password),
                Role       = role,
                IsActive   = true,
                CreatedAt  = DateTime.Now,
            });
            db.SaveChanges();
            return (true, string.Empty);
        }

        public (bool success, string message) ChangePassword(int userId, string newPassword)
        {
            if (newPassword.Length < 4) return (false, "كلمة المرور يجب أن تكون 4 أحرف على الأقل");
            using var db = CreateContext();
            var user = db.AppUsers.Find(userId);
            if (user == null) return (false, "المستخدم غير موجود");
            user.PasswordHash = HashPassword(newPassword);
            db.SaveChanges();
            return (true, string.Empty);
        }

        public void SetActive(int userId, bool active)
        {
            using var db = CreateContext();
            var user = db.AppUsers.Find(userId);
            // An unknown id is ignored silently, unlike ChangePassword and DeleteUser, which
            // report it.
            if (user != null) { user.IsActive = active; db.SaveChanges(); }
        }

        public (bool success, string message) DeleteUser(int userId)
        {
            using var db = CreateContext();
            var user = db.AppUsers.Find(userId);
            if (user == null) return (false, "المستخدم غير موجود");
            // Only the other active admins are counted, so an admin can be deleted only when at
            // least one other active admin remains, whether the deleted one is active or not.
            if (user.Role == "Admin" && db.AppUsers.Count(u => u.Role == "Admin" && u.IsActive && u.Id != userId) < 1)
                return (false, "لا يمكن حذف المدير الوحيد");
            db.AppUsers.Remove(user);
            db.SaveChanges();
            return (true, string.Empty);
        }

        public void EnsureDefaultAdmin()
        {
            using var db = CreateContext();
            // Creates the built-in admin only when the table has no users at all, whatever their
            // state.
            if (!db.AppUsers.Any())
            {
                db.AppUsers.Add(new AppUser
                {
                    FullName  = "مدير المختبر",
                    Username  = "admin",
                    PasswordHash = HashPassword("1234"),
                    Role      = "Admin",
                    IsActive  = true,
                    CreatedAt = DateTime.Now,
                });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the lowercase hex of the SHA-256 digest of the UTF-8 bytes: always 64
        /// characters, with byte 0x0A written as "0a".
        /// </summary>
        public static string Hash(string input)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            var sb = new StringBuilder();
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The constant applies only to new hashes. Verification reads the count from the stored
        /// string, so changing this value leaves existing passwords valid.
        /// </summary>
        private const int PasswordIterations = 210000;

        private static string HashPassword(string password)
        {
            // A fresh salt on each call, so the same password stored twice gives different
            // strings.
            var salt = RandomNumberGenerator.GetBytes(16);
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
            // Example layout: "pbkdf2$210000$", then 24 base64 characters for the 16-byte salt, a
            // "$", and 44 characters for the 32-byte key. Base64 never contains '$', so the string
            // splits back into exactly four parts.
            return $"pbkdf2${PasswordIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
        }

        private static bool VerifyPassword(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return false;
            var parts = stored.Split('$');
            if (parts.Length == 4 && parts[0] == "pbkdf2")
            {
                if (!int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;
                byte[] salt, expected;
                try
                {
                    salt = Convert.FromBase64String(parts[2]);
                    expected = Convert.FromBase64String(parts[3]);
                }
                catch (FormatException) { return false; }
                // An empty key would let the comparison below match any password, since two
                // zero-length arrays compare equal.
                if (expected.Length == 0) return false;
                // Derives a key of the stored length from the stored salt and count, so both
                // arrays always have equal length and the comparison takes the same time however
                // many leading bytes match.
                var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            // Any stored value not in PBKDF2 form is treated as a SHA-256 hex digest. The match is
            // case-sensitive, so an uppercase digest never verifies.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(Hash(password)), Encoding.UTF8.GetBytes(stored));
        }
    }
}
