/*
 * Keeps one ChannelSetting per gRPC client name in a static dictionary, each owning a group of
 * backup hosts. SetHosts only stores a pending host list and channel factory; nothing takes effect
 * until Merge turns them into a new ChannelHandle, disposes the previous handle's switch and calls
 * StartForFirst on the new one. HostSwitch creates a HostSetting for each (host, port), and each
 * HostSetting builds its channel lazily inside CheckAsync and reports whether it is ready. Callers
 * read Switch.Current either at once through GetCurrentSettingSync or through GetCurrent, which
 * first waits up to 30 seconds for the first result.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Grpc.Core;
using NX_LiteShareLibrary.Switch;

namespace GrpcConnects
{
    /// <summary>
    /// 各 gRPC 用戶端(以用戶端類別名稱為鍵)的連線設定：一組可互相備援的主機，
    /// 目前可用的主機由 Switch 依健康檢查切換
    /// </summary>
    public class ChannelSetting
    {
        public enum Env
        {
            DEBUG,
            BETA,
            PROD,
        }

        /// <summary> 目前使用的環境 </summary>
        public static Env Environment { get; set; } = Env.PROD;

        /// <summary>
        /// GetChannelSetting adds an empty entry on the first lookup of a name, so Merge visits
        /// every name ever requested and skips those that have no pending hosts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ChannelSetting> Settings = new ConcurrentDictionary<string, ChannelSetting>();

        /// <summary> 已設定但尚未啟用的主機 </summary>
        private (string Host, int Port)[] PendingHosts;
        private Func<string, int, Task<ChannelBase>> PendingFactory;
        private ChannelHandle Handle;

        public static ChannelSetting GetChannelSetting(string clientName)
        {
            return Settings.GetOrAdd(clientName, _ => new ChannelSetting());
        }

        /// <summary>
        /// 設定用戶端的主機清單與建立通道的方式，由 Merge 啟用
        /// </summary>
        internal static void SetHosts(string clientName, IEnumerable<(string Host, int Port)> hosts, Func<string, int, Task<ChannelBase>> channelFactory)
        {
            var setting = GetChannelSetting(clientName);
            // ToArray takes a snapshot, so later changes to the caller's sequence do not alter the
            // pending list that Merge compares and uses.
            setting.PendingHosts = hosts.ToArray();
            setting.PendingFactory = channelFactory;
        }

        /// <summary>
        /// 將新設定的主機併入使用中的連線(多env的時候使用)：換掉舊的主機組並開始健康檢查
        /// </summary>
        public static void Merge()
        {
            foreach (var setting in Settings.Values)
            {
                lock (setting)
                {
                    if (setting.PendingHosts == null)
                        continue;
                    // 主機未變更時沿用使用中的連線(其 Switch 已有訂閱者，例如心跳)
                    if (setting.Handle != null && setting.Handle.Hosts.SequenceEqual(setting.PendingHosts))
                    {
                        setting.PendingHosts = null;
                        continue;
                    }
                    // The new handle is published before the old switch is disposed, and
                    // PendingHosts is cleared so a second Merge does nothing for this name.
                    var old = setting.Handle;
                    setting.Handle = new ChannelHandle(setting.PendingHosts, setting.PendingFactory);
                    setting.PendingHosts = null;
                    old?.Switch.Dispose();
                    // The returned task is discarded, so Merge does not wait for the first check;
                    // GetCurrent does that waiting.
                    _ = setting.Handle.Switch.StartForFirst();
                }
            }
        }

        public HostSetting GetCurrentSettingSync()
        {
            // Null until Merge has built a handle for this client name.
            return Handle?.Switch.Current;
        }

        /// <summary>
        /// 等待第一次連線結果，無可用主機時為 null
        /// </summary>
        public async Task<HostSetting> GetCurrent()
        {
            // Handle is read once into a local, so a Merge running at the same time cannot mix the
            // old switch's First with the new switch's Current.
            var handle = Handle;
            if (handle == null)
                return null;
            // WhenAny never throws on the timeout: after 30 seconds it returns whatever Current is
            // at that moment.
            await Task.WhenAny(handle.Switch.First.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            return handle.Switch.Current;
        }

        public ChannelHandle GetCurrentHandle()
        {
            return Handle;
        }

        /// <summary>
        /// 一台主機的通道
        /// </summary>
        public class HostSetting : ICheck, IDisposable
        {
            public readonly string Host;
            public readonly int Port;
            private readonly Func<string, int, Task<ChannelBase>> Factory;
            public ChannelBase Channel { get; private set; }
            /// <summary> 健康檢查週期(秒) </summary>
            public double Rate => 10;

            public HostSetting(string host, int port, Func<string, int, Task<ChannelBase>> factory)
            {
                Host = host;
                Port = port;
                Factory = factory;
            }

            public async Task<bool> CheckAsync()
            {
                try
                {
                    // ??= builds the channel once per HostSetting; when the factory throws,
                    // Channel stays null and the next check tries again.
                    Channel ??= await Factory(Host, Port);
                    // Only a Grpc.Core Channel is connected and checked for Ready; any other
                    // ChannelBase counts as healthy as soon as it exists.
                    if (Channel is Channel channel)
                    {
                        // The deadline is five seconds from now; if it passes, ConnectAsync throws
                        // and the catch below returns false.
                        await channel.ConnectAsync(DateTime.UtcNow.AddSeconds(5));
                        return channel.State == ChannelState.Ready;
                    }
                    return Channel != null;
                }
                catch (Exception e)
                {
                    // Failures are logged with a [host:port] tag and reported as a failed check
                    // instead of propagating to the switch.
                    LogEx.LogException(e, $"[{Host}:{Port}]", nameof(CheckAsync));
                    return false;
                }
            }

            /// <summary>
            /// Only Grpc.Core channels are shut down, and the returned shutdown task is not
            /// awaited.
            /// </summary>
            public void Dispose()
            {
                (Channel as Channel)?.ShutdownAsync();
            }
        }

        /// <summary>
        /// 一組備援主機
        /// </summary>
        public class ChannelHandle
        {
            public HostSwitch Switch { get; }
            /// <summary>
            /// Kept so Merge can compare the hosts in use with a newly pending list.
            /// </summary>
            internal readonly (string Host, int Port)[] Hosts;

            internal ChannelHandle((string Host, int Port)[] hosts, Func<string, int, Task<ChannelBase>> factory)
            {
                Hosts = hosts;
                Switch = new HostSwitch(factory, hosts);
            }
        }

        /// <summary>
        /// The base Switch receives the host tuples, and CreateClient turns each one into a
        /// HostSetting that shares the single channel factory.
        /// </summary>
        public class HostSwitch : Switch<HostSetting, (string Host, int Port)>
        {
            private readonly Func<string, int, Task<ChannelBase>> Factory;

            internal HostSwitch(Func<string, int, Task<ChannelBase>> factory, params (string Host, int Port)[] hosts) : base(hosts)
            {
                Factory = factory;
            }

            protected override HostSetting CreateClient((string Host, int Port) config)
            {
                return new HostSetting(config.Host, config.Port, Factory);
            }
        }
    }
}
