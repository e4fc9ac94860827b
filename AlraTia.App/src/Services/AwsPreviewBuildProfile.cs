namespace AlraTia.App.Services;

/// <summary>
/// AWS 시험용 패키지를 정식 제품과 같은 기기에서 독립 설치하기 위한 상수입니다.
/// </summary>
internal static class AwsPreviewBuildProfile
{
    /// <summary>
    /// Keeps preview storage apart from the regular product so both editions can be installed on
    /// one machine.
    /// </summary>
    internal const string StorageNamespace = "MelleRel-AWS-Staging-Preview";
    internal const string DisplayName = "MelleRel AWS 시험판";
    internal const string ProfileId = "aws-staging-seoul";
}
