/*
 * Kinds of authentication device; YubiKey is the zero default value.
 */
namespace MelnoLia.Auth.Models;

public enum AuthDeviceType
{
    YubiKey,
    PlatformAuthenticator,
    TotpAuthenticator,
    SmsAuthenticator,
    EmailAuthenticator
}
