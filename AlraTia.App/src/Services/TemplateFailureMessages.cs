/*
 * Turns a failure into a Korean message for the user. A LicenseApiException is matched on its
 * exact Code string, and related codes share one message through or-patterns. An unknown code or
 * any other exception type gets the general verification-failure text.
 */
using MelleRel.Licensing;

namespace AlraTia.App.Services;

public static class TemplateFailureMessages
{
    /// <summary>
    /// Fallback text that asks the user to refresh the list and to contact support if the problem
    /// persists.
    /// </summary>
    private const string VerificationFailure =
        "양식을 안전하게 확인하지 못했습니다. 목록을 새로고침하고, 문제가 계속되면 고객센터에 문의해주세요.";

    /// <summary>
    /// Codes are grouped by remedy: service availability, entitlement, template changes, licence
    /// state, network, local offline cache, offline time limits and rate limiting. Each message
    /// tells the user whether to refresh, reconnect, reauthorise, update or wait.
    /// </summary>
    public static string For(Exception exception) => exception is LicenseApiException api
        ? api.Code switch
        {
            "template_service_unavailable" => "양식 서비스 연결을 준비 중입니다. 제공 안내를 받은 뒤 다시 확인해주세요.",
            "template_unavailable" or "templates_unavailable" => "양식 서비스를 일시적으로 사용할 수 없습니다. 잠시 후 새로고침해주세요.",
            "template_not_entitled" or "template_not_authorized" or "company_required" => "이 라이선스로 사용할 수 있는 양식이 아닙니다. 구매한 양식과 회사 라이선스를 확인한 뒤 새로고침해주세요.",
            "template_changed" or "template_not_found" => "양식이 변경되었거나 제공이 중단되었습니다. 목록을 새로고침하고 사용할 양식을 다시 선택해주세요.",
            "template_authorization_expired" => "양식 확인 시간이 만료되었습니다. 목록을 새로고침한 뒤 다시 저장해주세요.",
            "unsupported_template_engine" => "이 양식은 프로그램 업데이트가 필요합니다. 최신 버전을 확인하거나 고객센터에 문의해주세요.",
            "subscription_required" or "license_expired" => "라이선스 이용기간을 확인해주세요. 결제·갱신 후 라이선스를 다시 연결해주세요.",
            "license_not_active" or "invalid_license" or "device_replaced" or "license_not_found" or "revoked" =>
                "라이선스를 다시 확인해야 합니다. 라이선스 상태에서 연결을 확인한 뒤 새로고침해주세요.",
            "timeout" or "network_unavailable" => "서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 새로고침해주세요.",
            "offline_template_cache_invalid" => "이 PC의 양식 파일을 다시 준비해야 합니다. 인터넷 연결 후 목록을 새로고침해주세요.",
            "offline_template_cache_unavailable" => "이 PC의 양식 보관 폴더를 열지 못했습니다. 폴더 접근 권한을 확인한 뒤 다시 시도해주세요.",
            "offline_template_not_cached" => "이 양식은 아직 이 PC에 준비되지 않았습니다. 인터넷에 연결해 양식을 선택하거나 목록을 새로고침해주세요.",
            "template_download_unavailable" or "template_download_timeout" => "양식을 내려받지 못했습니다. 연결을 확인하고 목록을 새로고침해주세요. 준비된 다른 양식은 계속 사용할 수 있습니다.",
            "template_entitlement_expired" or "offline_grace_expired" => "양식의 오프라인 이용 시간이 끝났습니다. 인터넷에 연결해 라이선스를 다시 확인해주세요.",
            "online_verification_required" or "offline_state_invalid" or "offline_online_required" => "보호된 이용 정보를 다시 확인해야 합니다. PC 시간을 확인하고 인터넷에 연결해 다시 인증해주세요.",
            "rate_limited" => "확인 요청이 많습니다. 잠시 후 다시 시도해주세요.",
            _ => VerificationFailure
        }
        : VerificationFailure;
}
