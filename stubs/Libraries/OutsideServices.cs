// Stand-ins for the outside services that the JalsaZoTrader constructor starts (JalsaZoTrader.StateAndChecks.cs):
// the plug-in loader ModuleHelper with the notification client interface INotification, the remote error-mapping
// rules service (RuleJson) with the installer of its mapping (XMsgEx), and the in-memory proxy/cache (memProxy).
// Called unqualified, so they live in the global namespace. None of them reaches the network.

/// <summary>Notification service client (nothing of it is called).</summary>
public interface INotification
{
}

/// <summary>Plug-in loader: this stand-in has no plug-ins, so it loads nothing and answers default.</summary>
public static class ModuleHelper
{
    public static Task<T> InitializeA<T>(string name, object args, bool required, Action<object, EventArgs> onEvent)
        => Task.FromResult(default(T));
}

/// <summary>Error-mapping rules service: there is none here, so the mapping is empty.</summary>
public static class RuleJson
{
    public static Task<Dictionary<string, string>> GetRulesFromTigerAsync()
        => Task.FromResult(new Dictionary<string, string>());
}

/// <summary>Installs the error mapping of the notification service.</summary>
public static class XMsgEx
{
    private static Dictionary<string, string> notificationErrMapping = new();

    public static void SetNotificationErrMapping(Dictionary<string, string> mapping)
        => notificationErrMapping = mapping ?? new();
}

/// <summary>In-memory proxy/cache: the stand-in keeps nothing and opens no port.</summary>
public static class memProxy
{
    public static Task Init(string port, string connection) => Task.CompletedTask;
}
