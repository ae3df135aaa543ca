/*
 * The three purposes a PGP challenge serves; Registration is the default value.
 */
namespace MelnoLia.Auth.Models;

public enum PgpChallengeType
{
    Registration,
    Authentication,
    IdentityVerification
}
