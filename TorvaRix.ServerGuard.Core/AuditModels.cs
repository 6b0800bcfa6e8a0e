/*
 * Defines the audit settings the guard expects on a Windows host and the records that report what
 * was found. AuditPolicyCatalog keeps one fixed list of definitions. Entries whose Guid is a
 * braced GUID are audit subcategories. The two entries keyed with "registry:" are left out of
 * Subcategories. WindowsAuditPolicyState carries the overall result, with optional per-subcategory
 * AuditSubcategoryState rows and counts.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record AuditPolicyDefinition(string Name, string Guid, bool SuccessRequired, bool FailureRequired, string Description);

public static class AuditPolicyCatalog
{
    /// <summary>
    /// Keys used in place of a GUID by the last two Items entries. Because they have no leading
    /// brace, those entries are kept out of Subcategories.
    /// </summary>
    public const string CommandLineGuid = "registry:ProcessCreationIncludeCmdLine";
    public const string PowerShellGuid = "registry:PowerShellScriptBlockLogging";

    /// <summary>
    /// Maps the two required flags to a label. Both set gives the combined label, one set gives
    /// that side's label, and neither gives the last label. An entry with SuccessRequired true and
    /// FailureRequired false, such as either registry-keyed one, gets the success-only label.
    /// </summary>
    public static string RecordingMode(AuditPolicyDefinition item) => item.SuccessRequired
        ? item.FailureRequired ? "성공 + 실패" : "성공"
        : item.FailureRequired ? "실패" : "설정";
    /// <summary>
    /// Built once at type initialization. In each entry the two bools are SuccessRequired then
    /// FailureRequired.
    /// </summary>
    public static IReadOnlyList<AuditPolicyDefinition> Items { get; } =
    [
        new("보안 상태 변경", "{0CCE9210-69AE-11D9-BED3-505054503030}", true, false, "Windows 시작·종료·시스템 시간 등 중요한 보안 상태 변경을 기록합니다."),
        new("보안 시스템 확장", "{0CCE9211-69AE-11D9-BED3-505054503030}", true, false, "보안 서비스·인증 패키지 등 보안 하위 시스템의 확장과 변경을 기록합니다."),
        new("시스템 무결성", "{0CCE9212-69AE-11D9-BED3-505054503030}", true, true, "보안 시스템 파일과 보안 하위 시스템의 무결성 이상을 기록합니다."),

        new("로그온", "{0CCE9215-69AE-11D9-BED3-505054503030}", true, true, "로컬·네트워크·RDP 로그온 성공과 실패를 기록합니다."),
        new("로그오프", "{0CCE9216-69AE-11D9-BED3-505054503030}", true, false, "사용자 로그오프와 세션 종료를 기록해 접속 시간을 추적합니다."),
        new("계정 잠금", "{0CCE9217-69AE-11D9-BED3-505054503030}", true, false, "로그온 반복 실패로 계정이 잠긴 상황을 기록합니다."),
        new("특수 로그온", "{0CCE921B-69AE-11D9-BED3-505054503030}", true, false, "관리자 권한 등 중요한 권한이 부여된 로그온을 기록합니다."),
        new("그룹 구성원", "{0CCE9249-69AE-11D9-BED3-505054503030}", true, false, "로그온 토큰에 포함된 관리자·원격 데스크톱 그룹 구성을 기록합니다."),
        new("파일 시스템", "{0CCE921D-69AE-11D9-BED3-505054503030}", true, true, "감사 대상(SACL)으로 지정된 파일과 폴더 접근을 기록합니다."),
        new("레지스트리", "{0CCE921E-69AE-11D9-BED3-505054503030}", true, true, "감사 대상(SACL)으로 지정된 레지스트리 키 접근과 변경을 기록합니다."),
        new("파일 공유", "{0CCE9224-69AE-11D9-BED3-505054503030}", true, true, "SMB 공유에 대한 접속 성공과 실패를 기록합니다."),
        new("필터링 플랫폼 연결", "{0CCE9226-69AE-11D9-BED3-505054503030}", false, true, "Windows 방화벽이 차단한 네트워크 연결을 기록합니다."),
        new("기타 개체 접근", "{0CCE9227-69AE-11D9-BED3-505054503030}", true, true, "예약 작업 생성·변경 등 기타 보안 개체 접근을 기록합니다."),
        new("상세 파일 공유", "{0CCE9244-69AE-11D9-BED3-505054503030}", false, true, "SMB 공유 내부 파일·폴더 접근 실패를 상세 기록합니다."),
        new("이동식 저장소", "{0CCE9245-69AE-11D9-BED3-505054503030}", true, true, "USB 등 이동식 저장소 접근 성공과 실패를 기록합니다."),
        new("중요한 권한 사용", "{0CCE9228-69AE-11D9-BED3-505054503030}", true, true, "디버그·백업·복원·소유권 획득 등 중요한 특권 사용을 기록합니다."),
        new("프로세스 생성", "{0CCE922B-69AE-11D9-BED3-505054503030}", true, false, "새로 실행된 프로그램과 의심 명령 실행을 기록합니다."),
        new("감사정책 변경", "{0CCE922F-69AE-11D9-BED3-505054503030}", true, true, "Windows 감사정책이 변경되거나 감사 로그가 조작된 상황을 기록합니다."),
        new("인증정책 변경", "{0CCE9230-69AE-11D9-BED3-505054503030}", true, false, "도메인·로컬 인증 및 로그온 정책 변경을 기록합니다."),
        new("권한 부여 정책 변경", "{0CCE9231-69AE-11D9-BED3-505054503030}", true, true, "사용자·그룹에 시스템 특권을 부여하거나 회수한 변경을 기록합니다."),
        new("필터링 플랫폼 정책 변경", "{0CCE9233-69AE-11D9-BED3-505054503030}", true, true, "Windows 방화벽 규칙과 필터링 플랫폼 정책 변경을 기록합니다."),
        new("사용자 계정 관리", "{0CCE9235-69AE-11D9-BED3-505054503030}", true, true, "계정 생성·삭제·활성화·암호 변경 등 계정 관리를 기록합니다."),
        new("보안 그룹 관리", "{0CCE9237-69AE-11D9-BED3-505054503030}", true, true, "관리자 그룹 등 보안 그룹의 구성원 추가·삭제를 기록합니다."),
        new("자격 증명 유효성 검사", "{0CCE923F-69AE-11D9-BED3-505054503030}", true, true, "로컬 SAM·NTLM 자격 증명의 인증 성공과 실패를 기록합니다."),
        new("기타 계정 로그온 이벤트", "{0CCE9241-69AE-11D9-BED3-505054503030}", true, true, "다른 범주에 포함되지 않은 계정 인증 활동을 기록합니다."),

        new("프로세스 명령줄 기록", CommandLineGuid, true, false, "프로세스 생성 이벤트에 실행 파일의 전체 명령줄을 포함합니다."),
        new("PowerShell 스크립트 블록 기록", PowerShellGuid, true, false, "PowerShell에서 실행된 스크립트 내용을 보안 분석용으로 기록합니다.")
    ];

    /// <summary>
    /// Keeps only entries whose Guid starts with '{'. Static initializers run in text order, so
    /// this must stay below Items; otherwise Items is still null here and Where throws.
    /// </summary>
    public static IReadOnlyList<AuditPolicyDefinition> Subcategories { get; } =
        Items.Where(item => item.Guid.StartsWith('{')).ToArray();
}

/// <summary>
/// Optional members default to null or zero, so a state can be built from Status, the failure flag,
/// the timestamps and Detail alone.
/// </summary>
public sealed record WindowsAuditPolicyState(
    string Status,
    bool FailureAuditingEnabled,
    DateTimeOffset CheckedAt,
    DateTimeOffset? RemediatedAt,
    string Detail,
    IReadOnlyList<AuditSubcategoryState>? Subcategories = null,
    int EnabledCount = 0,
    int RequiredCount = 0,
    string? EffectiveMode = null,
    string? PolicyVersion = null);

/// <summary>
/// Pairs a definition's required flags with the flags actually found. Compliant is passed in by the
/// caller rather than computed here.
/// </summary>
public sealed record AuditSubcategoryState(
    string Name,
    string Guid,
    bool SuccessRequired,
    bool FailureRequired,
    bool SuccessEnabled,
    bool FailureEnabled,
    bool Compliant);
