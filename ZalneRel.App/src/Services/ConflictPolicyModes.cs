/*
 * String constants naming the WarningOnly and Strict conflict policy modes.
 */
namespace ZalneRel.App.Services;

public static class ConflictPolicyModes
{
    public const string WarningOnly = "WarningOnly";
    public const string Strict = "Strict";
}
