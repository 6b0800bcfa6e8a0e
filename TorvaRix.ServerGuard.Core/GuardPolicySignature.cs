/*
 * Signs and verifies guard policy documents with ECDSA P-256 over SHA-256, where the signed bytes
 * are the policy serialized as compact camel-case JSON. Verify first validates the envelope and
 * the policy and decodes the base64 signature. It then checks the signature against the full
 * canonical form. If that fails, it tries progressively narrower field sets, each tried only when
 * the policy's fields meet that fallback's conditions. Sign validates the policy and signs the
 * same full form through Canonicalize and CanonicalOptions, so signing and the first verification
 * attempt always produce identical bytes. ValidatePolicy holds the range and schema-version rules
 * that both paths depend on.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.ServerGuard.Core;

public static class GuardPolicySignature
{
    /// <summary>
    /// ValidateEnvelope requires this exact string with an ordinal comparison, and Sign stamps it
    /// into every envelope it creates.
    /// </summary>
    public const string Algorithm = "ECDSA-P256-SHA256";
    /// <summary>
    /// Changing any option changes the signed bytes and makes every existing signature fail.
    /// JsonIgnoreCondition.Never writes null properties as explicit nulls, so those nulls are part
    /// of what is signed.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The byte order follows the serializer's order for GuardPolicyDocument's properties, so
    /// renaming, adding or reordering those properties changes the signature input.
    /// </summary>
    public static byte[] Canonicalize(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(policy, CanonicalOptions);

    /// <summary>
    /// Returns false when no candidate form matches the signature. It throws on an invalid envelope
    /// or policy, a blank key, or a signature that is not valid base64.
    /// </summary>
    public static bool Verify(SignedGuardPolicy envelope, string publicKeyPem)
    {
        ValidateEnvelope(envelope);
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            throw new InvalidOperationException("정책 검증 공개키가 설정되지 않았습니다.");
        byte[] signature;
        // Wrapping the decode error makes a malformed signature surface as InvalidDataException,
        // the same type the other envelope and policy checks throw.
        try { signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException ex) { throw new InvalidDataException("정책 서명 형식이 올바르지 않습니다.", ex); }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        // The full form covers every property of the document; signatures made by Sign always
        // match here.
        if (ecdsa.VerifyData(Canonicalize(envelope.Policy), signature, HashAlgorithmName.SHA256)) return true;
        // This form omits only TrustedProcesses, so it is tried only when that field is null.
        if (envelope.Policy.TrustedProcesses is null &&
            ecdsa.VerifyData(CanonicalizeBeforeTrustedProcessPolicy(envelope.Policy), signature, HashAlgorithmName.SHA256))
            return true;
        // This form omits Rdp and TrustedProcesses; the guard requires Rdp to be null.
        if (envelope.Policy.Rdp is null &&
            ecdsa.VerifyData(CanonicalizeBeforeRdpPolicy(envelope.Policy), signature, HashAlgorithmName.SHA256))
            return true;
        // This form also drops PolicySchemaVersion, Firewall, Defender and
        // ProtectionNotifications. Because none of them is covered by the signature here, the
        // schema version is pinned to 1 and the three sections must be null.
        if (envelope.Policy.PolicySchemaVersion == 1 && envelope.Policy.Firewall is null &&
            envelope.Policy.Defender is null && envelope.Policy.ProtectionNotifications is null &&
            ecdsa.VerifyData(CanonicalizeBeforeProtectionManagement(envelope.Policy), signature, HashAlgorithmName.SHA256))
            return true;
        // This form additionally drops the SID list and the alert flag. So the SID list must be
        // null and the flag must be true, which stops a signature over this form from vouching for
        // other values.
        if (envelope.Policy.PolicySchemaVersion == 1 && envelope.Policy.AllowedInteractiveAccountSids is null &&
            envelope.Policy.AlertOnUnauthorizedInteractiveLogon && envelope.Policy.Firewall is null &&
            envelope.Policy.Defender is null && envelope.Policy.ProtectionNotifications is null &&
            ecdsa.VerifyData(CanonicalizeBeforeInteractiveAccountPolicy(envelope.Policy), signature, HashAlgorithmName.SHA256))
            return true;
        // This is the narrowest form, with nine fields. Every field outside it is pinned,
        // including AutoRemediateAuditPolicy, which must be false. A false result here means no
        // candidate matched.
        return !envelope.Policy.AutoRemediateAuditPolicy && envelope.Policy.PolicySchemaVersion == 1 &&
               envelope.Policy.AllowedInteractiveAccountSids is null && envelope.Policy.AlertOnUnauthorizedInteractiveLogon &&
               envelope.Policy.Firewall is null && envelope.Policy.Defender is null &&
               envelope.Policy.ProtectionNotifications is null &&
               envelope.Policy.Rdp is null &&
               envelope.Policy.TrustedProcesses is null &&
               ecdsa.VerifyData(CanonicalizeLegacy(envelope.Policy), signature, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// The policy is validated first, so an invalid policy is never signed. The key ID is trimmed
    /// before it is stored, and Verify uses the same default signature format as SignData.
    /// </summary>
    public static SignedGuardPolicy Sign(GuardPolicyDocument policy, string keyId, string privateKeyPem)
    {
        ValidatePolicy(policy);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        var signature = ecdsa.SignData(Canonicalize(policy), HashAlgorithmName.SHA256);
        return new SignedGuardPolicy(keyId.Trim(), Algorithm, policy, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// Only the algorithm name and a non-blank KeyId are checked here. The key ID is not matched
    /// against any key before the policy itself is validated.
    /// </summary>
    public static void ValidateEnvelope(SignedGuardPolicy envelope)
    {
        if (!envelope.Algorithm.Equals(Algorithm, StringComparison.Ordinal))
            throw new InvalidDataException("지원하지 않는 정책 서명 알고리즘입니다: " + envelope.Algorithm);
        if (string.IsNullOrWhiteSpace(envelope.KeyId))
            throw new InvalidDataException("정책 서명 Key ID가 비어 있습니다.");
        ValidatePolicy(envelope.Policy);
    }

    /// <summary>
    /// Throws InvalidDataException at the first rule that fails; a policy that returns normally
    /// satisfies all of them.
    /// </summary>
    public static void ValidatePolicy(GuardPolicyDocument policy)
    {
        // The version must contain a non-whitespace character and be at most 64 characters long.
        if (string.IsNullOrWhiteSpace(policy.Version) || policy.Version.Length > 64)
            throw new InvalidDataException("정책 버전이 올바르지 않습니다.");
        if (policy.AllowedManagementIps.Count > 128)
            throw new InvalidDataException("승인 관리 IP가 너무 많습니다.");
        // At most 256 ports, each in 1–65535. An empty list passes.
        if (policy.ProtectedTcpPorts.Count > 256 || policy.ProtectedTcpPorts.Any(port => port is < 1 or > 65535))
            throw new InvalidDataException("보호 TCP 포트가 올바르지 않습니다.");
        if (policy.AuditFailureThreshold is < 1 or > 1000)
            throw new InvalidDataException("감사 실패 임계값이 올바르지 않습니다.");
        if (policy.AuditFailureWindowMinutes is < 1 or > 1440)
            throw new InvalidDataException("감사 실패 시간 창이 올바르지 않습니다.");
        if (policy.TemporaryBlockHours is < 1 or > 720)
            throw new InvalidDataException("임시 차단 시간이 올바르지 않습니다.");
        // Auto-remediation of the audit policy is allowed only when the mode is Enforce.
        if (policy.AutoRemediateAuditPolicy && policy.Mode != EnforcementMode.Enforce)
            throw new InvalidDataException("감사정책 자동복구는 Enforce 모드에서만 허용됩니다.");
        // A null SID list passes, and so does an empty one. Otherwise the list may hold at most 32
        // entries, and each must parse as a Windows SecurityIdentifier.
        if (policy.AllowedInteractiveAccountSids is { Count: > 32 } ||
            policy.AllowedInteractiveAccountSids?.Any(sid => !IsValidSid(sid)) == true)
            throw new InvalidDataException("허용 로그인 계정 SID가 올바르지 않습니다.");
        // Schema versions 1–4 are accepted. Firewall, Defender and notification sections need
        // version 2 or later, Rdp needs 3, and non-empty trusted-process rules need 4.
        if (policy.PolicySchemaVersion is < 1 or > 4)
            throw new InvalidDataException("Unsupported protection policy schema version.");
        if (policy.PolicySchemaVersion < 2 && (policy.Firewall is not null ||
            policy.Defender is not null || policy.ProtectionNotifications is not null))
            throw new InvalidDataException("Protection management policy requires schema version 2.");
        if (policy.PolicySchemaVersion < 3 && policy.Rdp is not null)
            throw new InvalidDataException("RDP policy requires schema version 3.");
        // The evaluator's own checks run before the schema gate. A TrustedProcesses value with
        // null or empty Rules passes the gate at any schema version.
        TrustedProcessPolicyEvaluator.Validate(policy.TrustedProcesses);
        if (policy.TrustedProcesses?.Rules is { Count: > 0 } && policy.PolicySchemaVersion < 4)
            throw new InvalidDataException("Trusted process policy requires schema version 4.");
        var firewall = policy.Firewall;
        // A Disabled firewall section may not set any of the ensure flags.
        if (firewall is not null && firewall.Mode == ProtectionManagementMode.Disabled &&
            (firewall.EnsureServiceRunning || firewall.EnsureDomainProfileEnabled ||
             firewall.EnsurePrivateProfileEnabled || firewall.EnsurePublicProfileEnabled ||
             firewall.EnsureExternalFileSharingRules))
            throw new InvalidDataException("Disabled firewall policy cannot request enabled runtime or rules.");
        var notifications = policy.ProtectionNotifications;
        // For example, ConfirmationCount 3, ConfirmationIntervalSeconds 30 and RepeatMinutes 60
        // pass. An interval of 5 seconds fails the 10–300 range.
        if (notifications is not null && (notifications.ConfirmationCount is < 1 or > 10 ||
            notifications.ConfirmationIntervalSeconds is < 10 or > 300 ||
            notifications.RepeatMinutes is < 5 or > 1440))
            throw new InvalidDataException("Protection notification policy is outside the supported range.");
        if (policy.Rdp is { } rdp)
        {
            if (rdp.Mode == ProtectionManagementMode.Disabled)
                throw new InvalidDataException("RDP policy does not support Disabled mode.");
            // Ports up to 1024 are rejected along with anything above 65535.
            if (rdp.DesiredPort is < 1025 or > 65535)
                throw new InvalidDataException("RDP port must be between 1025 and 65535.");
            if (rdp.RollbackMinutes is < 3 or > 60)
                throw new InvalidDataException("RDP rollback window must be between 3 and 60 minutes.");
            // A null range list counts as empty. At most 128 ranges are allowed, and Enforce mode
            // needs at least one.
            var ranges = rdp.AllowedSourceRanges ?? [];
            if (ranges.Count > 128 || ranges.Any(range => !IsValidIpv4Range(range)))
                throw new InvalidDataException("RDP allowed source IP/CIDR is invalid.");
            if (rdp.Mode == ProtectionManagementMode.Enforce && ranges.Count == 0)
                throw new InvalidDataException("RDP Enforce mode requires at least one allowed source IP/CIDR.");
        }
        // ExpiresAt must be strictly later than IssuedAt; equal times fail. A null ExpiresAt skips
        // this check.
        if (policy.ExpiresAt is { } expires && expires <= policy.IssuedAt)
            throw new InvalidDataException("정책 만료시간이 발급시간보다 빠릅니다.");
    }

    private static bool IsValidSid(string value)
    {
        // The SecurityIdentifier constructor throws ArgumentException for a malformed string,
        // which is turned into false here.
        try { _ = new SecurityIdentifier(value); return true; }
        catch (ArgumentException) { return false; }
    }

    private static bool IsValidIpv4Range(string value)
    {
        var parts = value.Trim().Split('/', 2, StringSplitOptions.TrimEntries);
        return System.Net.IPAddress.TryParse(parts[0], out var address) &&
               address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
               (parts.Length == 1 || (int.TryParse(parts[1], out var prefix) && prefix is >= 0 and <= 32));
    }

    /// <summary>
    /// An anonymous type serializes its properties in declaration order with camel-case names. That
    /// means the order of this list is part of the signed bytes and must not change.
    /// </summary>
    private static byte[] CanonicalizeLegacy(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            policy.Version,
            policy.Mode,
            policy.AllowedManagementIps,
            policy.ProtectedTcpPorts,
            policy.AuditFailureThreshold,
            policy.AuditFailureWindowMinutes,
            policy.TemporaryBlockHours,
            policy.IssuedAt,
            policy.ExpiresAt
        }, CanonicalOptions);

    /// <summary>
    /// This form adds AutoRemediateAuditPolicy after ExpiresAt.
    /// </summary>
    private static byte[] CanonicalizeBeforeInteractiveAccountPolicy(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            policy.Version,
            policy.Mode,
            policy.AllowedManagementIps,
            policy.ProtectedTcpPorts,
            policy.AuditFailureThreshold,
            policy.AuditFailureWindowMinutes,
            policy.TemporaryBlockHours,
            policy.IssuedAt,
            policy.ExpiresAt,
            policy.AutoRemediateAuditPolicy
        }, CanonicalOptions);

    /// <summary>
    /// This form adds the interactive account SID list and the unauthorized-logon alert flag.
    /// </summary>
    private static byte[] CanonicalizeBeforeProtectionManagement(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            policy.Version,
            policy.Mode,
            policy.AllowedManagementIps,
            policy.ProtectedTcpPorts,
            policy.AuditFailureThreshold,
            policy.AuditFailureWindowMinutes,
            policy.TemporaryBlockHours,
            policy.IssuedAt,
            policy.ExpiresAt,
            policy.AutoRemediateAuditPolicy,
            policy.AllowedInteractiveAccountSids,
            policy.AlertOnUnauthorizedInteractiveLogon
        }, CanonicalOptions);

    /// <summary>
    /// This form adds the schema version and the Firewall, Defender and notification sections, but
    /// leaves out Rdp and TrustedProcesses.
    /// </summary>
    private static byte[] CanonicalizeBeforeRdpPolicy(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            policy.Version,
            policy.Mode,
            policy.AllowedManagementIps,
            policy.ProtectedTcpPorts,
            policy.AuditFailureThreshold,
            policy.AuditFailureWindowMinutes,
            policy.TemporaryBlockHours,
            policy.IssuedAt,
            policy.ExpiresAt,
            policy.AutoRemediateAuditPolicy,
            policy.AllowedInteractiveAccountSids,
            policy.AlertOnUnauthorizedInteractiveLogon,
            policy.PolicySchemaVersion,
            policy.Firewall,
            policy.Defender,
            policy.ProtectionNotifications
        }, CanonicalOptions);

    /// <summary>
    /// This form holds every field used by the narrower forms plus Rdp, leaving out only
    /// TrustedProcesses.
    /// </summary>
    private static byte[] CanonicalizeBeforeTrustedProcessPolicy(GuardPolicyDocument policy)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            policy.Version,
            policy.Mode,
            policy.AllowedManagementIps,
            policy.ProtectedTcpPorts,
            policy.AuditFailureThreshold,
            policy.AuditFailureWindowMinutes,
            policy.TemporaryBlockHours,
            policy.IssuedAt,
            policy.ExpiresAt,
            policy.AutoRemediateAuditPolicy,
            policy.AllowedInteractiveAccountSids,
            policy.AlertOnUnauthorizedInteractiveLogon,
            policy.PolicySchemaVersion,
            policy.Firewall,
            policy.Defender,
            policy.ProtectionNotifications,
            policy.Rdp
        }, CanonicalOptions);
}
