// Browser side of WebAuthnComponent: runs the WebAuthn ceremonies for the options that
// RealWebAuthnService builds. Served to hosts as _content/MelnoLia.Auth/webauthn.js.
// The options carry binary values in base64 and the challenge as "challengeId:base64"; each
// function answers with the JSON that WebAuthnComponent reads, whose Id is
// "challengeId:credentialId", RawId the credential id in base64, and the response's client data,
// attestation object, authenticator data and signature in base64; or "cancelled".
(function () {
    function fromBase64(text) {
        return Uint8Array.from(atob(text), c => c.charCodeAt(0));
    }

    function toBase64(buffer) {
        return btoa(String.fromCharCode(...new Uint8Array(buffer)));
    }

    // Drops null members, which the browser would reject as values of its enumerations.
    function withoutNulls(value) {
        return Object.fromEntries(Object.entries(value || {}).filter(([, v]) => v !== null && v !== undefined));
    }

    function descriptor(credential) {
        return withoutNulls({ type: credential.type, id: fromBase64(credential.id), transports: credential.transports });
    }

    function splitChallenge(challenge) {
        const separator = challenge.indexOf(':');
        return { id: challenge.substring(0, separator), bytes: fromBase64(challenge.substring(separator + 1)) };
    }

    async function ceremony(run) {
        try {
            return await run();
        } catch (error) {
            if (error && (error.name === 'NotAllowedError' || error.name === 'AbortError')) {
                return 'cancelled';
            }
            throw error;
        }
    }

    window.webAuthnRegister = options => ceremony(async () => {
        const challenge = splitChallenge(options.challenge);
        const credential = await navigator.credentials.create({
            publicKey: withoutNulls({
                rp: options.rp,
                user: { id: fromBase64(options.user.id), name: options.user.name, displayName: options.user.displayName },
                challenge: challenge.bytes,
                pubKeyCredParams: options.pubKeyCredParams,
                timeout: options.timeout,
                excludeCredentials: (options.excludeCredentials || []).map(descriptor),
                authenticatorSelection: withoutNulls(options.authenticatorSelection),
                attestation: options.attestation
            })
        });
        if (!credential) {
            return 'cancelled';
        }
        return JSON.stringify({
            Id: challenge.id + ':' + credential.id,
            RawId: toBase64(credential.rawId),
            Transports: credential.response.getTransports ? credential.response.getTransports() : null,
            ClientDataJson: toBase64(credential.response.clientDataJSON),
            AttestationObject: toBase64(credential.response.attestationObject)
        });
    });

    window.webAuthnAuthenticate = options => ceremony(async () => {
        const challenge = splitChallenge(options.challenge);
        const assertion = await navigator.credentials.get({
            publicKey: withoutNulls({
                challenge: challenge.bytes,
                timeout: options.timeout,
                rpId: options.rpId,
                allowCredentials: (options.allowCredentials || []).map(descriptor),
                userVerification: options.userVerification
            })
        });
        if (!assertion) {
            return 'cancelled';
        }
        return JSON.stringify({
            Id: challenge.id + ':' + assertion.id,
            RawId: toBase64(assertion.rawId),
            ClientDataJson: toBase64(assertion.response.clientDataJSON),
            AuthenticatorData: toBase64(assertion.response.authenticatorData),
            Signature: toBase64(assertion.response.signature)
        });
    });
})();
