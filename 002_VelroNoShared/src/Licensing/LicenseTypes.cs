/*
 * String constants naming the three license kinds: trial, monthly and lifetime.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VelroNo.Shared.Licensing;

public static class LicenseTypes
{
    public const string Trial    = "TRIAL";
    public const string Monthly  = "MONTHLY";
    public const string Lifetime = "LIFETIME";
}
