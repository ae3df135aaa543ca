/*
 * Categories for audit entries; General, as member zero, is the default.
 */
namespace MelnoLia.Auth.Models;

public enum AuditCategory
{
    General,
    Authentication,
    PrivacySettings,
    DataExport,
    DataDeletion,
    ProfileUpdate,
    Security,
    Consent
}
