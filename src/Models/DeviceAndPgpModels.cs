namespace MelnoLia.Auth.Models;

// Types that appear only in the signatures of IWebAuthnApiService, IYubiKeyService and
// IPgpKeyService. Nothing in the library calls those interfaces, so the types carry no members.

public class AuthDevice { }
public class WebAuthnChallengeResponse { }
public class WebAuthnLoginRequest { }
public class WebAuthnLoginCompleteRequest { }

public class PgpKeyRegistrationRequest { }
public class PgpRegistrationChallengeResponse { }
public class PgpRegistrationCompleteRequest { }
public class PgpRegistrationResponse { }
public class UserPgpKeySummary { }
public class PgpAuthChallengeRequest { }
public class PgpAuthChallengeResponse { }
public class PgpAuthVerifyRequest { }
public class PgpVerificationResult { }
public class PublicPgpKeyInfo { }
public class PgpIdentityChallengeRequest { }
public class PgpIdentityChallengeResponse { }
public class PgpIdentityVerifyRequest { }
public class PgpIdentityVerifyResult { }
public class PgpKeyInfo { }
public class PgpAdminStats { }
public class PgpUserSummary { }
public class PgpAuditQuery { }
public class PgpAuditResponse { }
public class PgpPolicy { }
