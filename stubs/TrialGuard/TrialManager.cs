// Stand-in for the trial-licence client TrialGuard: its server can't be had here, so this
// stand-in always refuses. A config with an empty field is a settings error; any other answers
// Expired. Nothing passes it.
namespace TrialGuard;

public enum TrialStatus
{
    Active,
    Expired,
    Unreachable
}

public class TrialConfig
{
    public string AppName { get; init; } = string.Empty;
    public string SupabaseUrl { get; init; } = string.Empty;
    public string SupabaseAnonKey { get; init; } = string.Empty;
    public int TrialDays { get; init; }
}

public class TrialResult
{
    public TrialStatus Status { get; init; }
    public int RemainingDays { get; init; }
    public string Message { get; init; } = string.Empty;
}

public static class TrialManager
{
    public static Task<TrialResult> CheckAsync(TrialConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.AppName) || string.IsNullOrWhiteSpace(config.SupabaseUrl) ||
            string.IsNullOrWhiteSpace(config.SupabaseAnonKey))
            throw new ArgumentException("TrialConfig に未設定の項目があります。");
        if (config.TrialDays < 1)
            throw new ArgumentException("TrialDays は 1 以上を指定してください。");

        return Task.FromResult(new TrialResult
        {
            Status = TrialStatus.Expired,
            RemainingDays = 0,
            Message = $"{config.AppName} のお試し期間は終了しました。引き続きご利用いただくにはライセンスをご購入ください。",
        });
    }
}
