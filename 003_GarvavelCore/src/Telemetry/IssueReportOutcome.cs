/*
 * Eight issue-report outcomes; Sent, value 0, is the enum default.
 */
namespace Garvavel.Core.Telemetry
{
    public enum IssueReportOutcome
    {
        Sent,
        BadKey,
        ValidationFailed,
        NotConfigured,
        NetworkError,
        Cancelled,
        Busy,
        RateLimited
    }
}
