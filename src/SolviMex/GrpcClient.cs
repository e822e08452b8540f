/*
 * Sends requests from a trading client to several gRPC services and turns their replies back into
 * protobuf messages. GetMockObberaPBMsgV2 wraps a request in an ObberaPBMsg. Its header carries a
 * GetTrackNo track number, the account, token, channel and encryption type, its body is encrypted
 * by that type, and a checksum is added last. The stub call runs with a 10-second cancellation
 * token, IsHeaderSuccess judges the reply's SysCode, and GetBodyModelV2 decrypts and parses the
 * body. CallAPI chains these steps, while Login and FutFCMLogin do them inline and then record the
 * account and queue heartbeat requests. Order methods split account strings through the cached
 * ChangeAccount, build strategy and order requests inside SWEvents.SWEvents.LockObject, then
 * submit the order and send a report through SubFunctionHandle.
 */
using BusinessLogicLayer;
using EWGW;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Nexus.TCBus;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks.Dataflow;
using JalsaZo.Extension;
using NXLogin = Nexus.TCBus.NXLogin;
using NXPositionPortfolio = Nexus.TCBus.NXPositionPortfolio;
using NXTradeTW = Nexus.TCBus.NXTradeTW;
using NXAlgoCOV2 = Nexus.TCBus.NXAlgoCOV2;
using static SolviMex.FunctionHandle;
using Nexus.TCBus.NXTradeTW;

namespace SolviMex
{
    internal partial class GrpcClient : IModule
    {
        /// <summary>
        /// Static gRPC channel options shared by every instance. The idle limit is int.MaxValue ms.
        /// Keepalive pings go every 10 s with a 5 s timeout and are allowed with no active calls. A
        /// 0 for max pings without data sets no cap on them. The receive limit is 20 * 1024 * 1024
        /// = 20,971,520 bytes.
        /// </summary>
        private static readonly List<ChannelOption> ChannelOptionList = new List<ChannelOption>()
        {
            new ChannelOption("grpc.use_local_subchannel_pool", 1),
            new ChannelOption("grpc.max_connection_idle_ms", 2147483647),
            new ChannelOption("grpc.keepalive_time_ms", 10000),
            new ChannelOption("grpc.keepalive_timeout_ms", 5000),
            new ChannelOption("grpc.keepalive_permit_without_calls", 1),
            new ChannelOption("grpc.max_pings_without_data", 0),
            new ChannelOption("grpc.min_time_between_pings_ms", 10000),
            new ChannelOption("grpc.min_ping_interval_without_data_ms", 5000),
            new ChannelOption("grpc.max_receive_message_length", 20 * 1024 * 1024),
        };
        /// <summary>
        /// Default channel code. GetTrackNo and GetMockObberaPBMsgV2 fall back to it when their
        /// channel argument is the empty string, and every stock and future order Result built
        /// below copies it into its Channel field.
        /// </summary>
        private static string Channel = "171";
        /// <summary>
        /// Gains Result.Account on each successful Login or FutFCMLogin. List.Add does not check
        /// for duplicates, so logging in twice with the same account appends it twice.
        /// </summary>
        internal List<string> LoginAccountList = new List<string>();

        /// <summary>
        /// Overwritten by each successful login, so it holds the account of the most recent one.
        /// </summary>
        internal string LoginAccount = String.Empty;
        /// <summary>
        /// Login fetches this through GetWorkDayList only while it is null or empty, so the fetch
        /// happens once per instance unless the list is cleared.
        /// </summary>
        public List<DateTime> WorkDayList = new List<DateTime>();
        /// <summary>
        /// Block records keyed by string, held inside an EasyLocker instance rather than as a bare
        /// dictionary, the same wrapper ChangeAccountChange uses.
        /// </summary>
        public EasyLocker<Dictionary<string, Block>> AccountBlockData = EasyLocker.CreateLocker(new Dictionary<string, Block>());
        /// <summary>
        /// Each read looks up the channel setting registered under the stub's class name and builds
        /// a fresh stub on its current channel. It returns null when either the setting or its
        /// channel is missing. Callers therefore always use whatever channel is current at call
        /// time.
        /// </summary>
        private static NXLogin.NX_LoginSVC.NX_LoginSVCClient LoginSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NXLogin.NX_LoginSVC.NX_LoginSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NXLogin.NX_LoginSVC.NX_LoginSVCClient(channel);
            }
        }

        /// <summary>
        /// Same lookup pattern as LoginSVCClient, keyed by the position-portfolio stub class name;
        /// null when no current channel exists.
        /// </summary>
        private static NXPositionPortfolio.NX_PositionPortfolioSVC.NX_PositionPortfolioSVCClient PositionPortfolioSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NXPositionPortfolio.NX_PositionPortfolioSVC.NX_PositionPortfolioSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NXPositionPortfolio.NX_PositionPortfolioSVC.NX_PositionPortfolioSVCClient(channel);
            }
        }

        /// <summary>
        /// Same lookup pattern, keyed by the Taiwan trade stub class name. SendFutureCombined,
        /// TW_StkOrderYo and TWFutureOrderYo read it at call time.
        /// </summary>
        private static NXTradeTW.NX_Trade_TW_SVC.NX_Trade_TW_SVCClient Trade_TW_SVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NXTradeTW.NX_Trade_TW_SVC.NX_Trade_TW_SVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NXTradeTW.NX_Trade_TW_SVC.NX_Trade_TW_SVCClient(channel);
            }
        }
        /// <summary>
        /// Same lookup pattern, keyed by the stock-info stub class name; null when no current
        /// channel exists.
        /// </summary>
        private static NX_StockInfoSVC.NX_StockInfoSVCClient StockInfoSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NX_StockInfoSVC.NX_StockInfoSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NX_StockInfoSVC.NX_StockInfoSVCClient(channel);
            }
        }

        /// <summary>
        /// Same lookup pattern, keyed by the stock-screening stub class name; null when no current
        /// channel exists.
        /// </summary>
        private static NX_StockScreeningSVC.NX_StockScreeningSVCClient StockScreeningSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NX_StockScreeningSVC.NX_StockScreeningSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NX_StockScreeningSVC.NX_StockScreeningSVCClient(channel);
            }
        }

        /// <summary>
        /// Same lookup pattern, keyed by the algo stub class name; null when no current channel
        /// exists.
        /// </summary>
        private static NXAlgoCOV2.NX_AlgoCOSVC.NX_AlgoCOSVCClient AlgoCOSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NXAlgoCOV2.NX_AlgoCOSVC.NX_AlgoCOSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NXAlgoCOV2.NX_AlgoCOSVC.NX_AlgoCOSVCClient(channel);
            }
        }
        /// <summary>
        /// Same lookup pattern, keyed by the user-profile stub class name; null when no current
        /// channel exists.
        /// </summary>
        private static NX_UserProfileSVC.NX_UserProfileSVCClient UserProfileSVCClient
        {
            get
            {
                var channel = GrpcConnects.ChannelSetting.GetChannelSetting(nameof(NX_UserProfileSVC.NX_UserProfileSVCClient))?.GetCurrentSettingSync()?.Channel;
                if (channel == null)
                    return null;

                return new NX_UserProfileSVC.NX_UserProfileSVCClient(channel);
            }
        }

        /// <summary>
        /// IModule initialisation hook; the body is empty, so the configuration passed in is not
        /// read.
        /// </summary>
        public void Ini(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {

        }

        /// <summary>
        /// 呼叫API
        /// </summary>
        /// <typeparam name="TRP"></typeparam>
        /// <param name="rq"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public TRP CallAPI<TRP>(IMessage rq, string account, string Token,
                                Func<Nexus.TCBus.ObberaPBMsg, Metadata, DateTime?, CancellationToken, Nexus.TCBus.ObberaPBMsg> func,
                                Nexus.TCBus.ServiceHelper.Encypt.EncryptType encryptType,
                                [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
                                string channel = "")
            where TRP : IMessage<TRP>, new()
        {
            // A non-empty channel argument replaces the default Channel in both the track number
            // and the envelope header.
            var trackNo = GetTrackNo(channel);

            // The request is wrapped, encrypted with encryptType and checksummed before the stub
            // is touched.
            var gsrq = GetMockObberaPBMsgV2(rq, encryptType, trackNo, account, Token, channel);
            // The token source cancels after 10,000 ms, which bounds how long the blocking call
            // below can wait.
            CancellationTokenSource cts = new CancellationTokenSource(10000);

            // func is a stub method such as Trade_TW_SVCClient.SendFutureCombinedYo. The metadata
            // adds a "YCIP" header with the address from APIHandle.GetLocalAddress. The deadline
            // argument is null, so only the 10 s token limits the call.
            var res = func.Invoke(gsrq, new Metadata { { "YCIP", APIHandle.GetLocalAddress() } }, null, cts.Token);

            // functionName comes from CallerMemberName, so logs and user messages name the public
            // method that called CallAPI, not CallAPI itself.
            var bL = IsHeaderSuccess(functionName, res);

            if (bL)
            {
                LogHandle.WriteTxtLog(enumLogType.System, $"[GrpcClient] {functionName} SendSuccess：{bL}  TrackNo：{trackNo}");
                // The reply is decoded by the HL in the reply's own header, not by the encryptType
                // used to send. A server may answer with a different scheme than it was sent.
                return GetBodyModelV2<TRP>(res, res.Header.HL);
            }
            else
                return default(TRP);
        }

        /// <summary>
        /// 檢查 GrpcClient 是否建立
        /// </summary>
        /// <param name="clientName"></param>
        /// <returns></returns>
        public bool CheckGrpcClient(string clientName)
        {
            // True when the channel setting registered under clientName reports a current setting.
            if (GrpcConnects.ChannelSetting.GetChannelSetting(clientName).GetCurrentSettingSync() == null)
                return false;

            return true;
        }

        /// <summary>
        /// 10進位轉36進位
        /// </summary>
        /// <param name="value"></param>
        /// <returns>[類型]base36</returns>
        private static string DecimalToBase36(long value)
        {
            // Zero needs its own case because the loop below never runs for it and would return an
            // empty string.
            if (value == 0)
                return "0";

            string result = String.Empty;
            const string Base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            long remainder;
            // Each pass takes the lowest base-36 digit and prepends it. For 1000: 1000 % 36 = 28
            // gives "S", then 27 gives "R", so the result is "RS". An hour such as 14 becomes "E".
            for (long i = value; i > 0; i /= 36)
            {
                remainder = i % 36;
                result = Base36Chars[(int)remainder] + result;
            }

            return result;
        }

        internal static string GetTrackNo(string channel = "")
        {
            var now = DateTime.Now;
            var mocNo = String.Empty;

            string newChannel = channel != "" ? channel : Channel;
            // Layout is channel, "*", the empty mocNo, "-", then the time parts. The hour is one
            // base-36 digit, the minute and second are unpadded decimal, then millisecond / 36 and
            // millisecond % 36 in base 36. At 14:05:09.743 with channel "171" this gives
            // "171*-E5920N": 743 / 36 = 20 and 743 % 36 = 23 = "N".
            return $"{newChannel}*{mocNo}-{DecimalToBase36(now.Hour)}{now.Minute}{now.Second}{now.Millisecond / 36}{DecimalToBase36(now.Millisecond % 36)}";
        }

        internal static Nexus.TCBus.ObberaPBMsg GetMockObberaPBMsgV2(IMessage message, Nexus.TCBus.ServiceHelper.Encypt.EncryptType encryptType, string trackno, string account, string token, string channel = "")
        {
            string newChannel = channel != "" ? channel : Channel;
            // Keys depend on the environment mode of the JalsaZoTrader module: UAT gets one set,
            // every other mode another.
            var GSSetting = new GSSettings((BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.EnvMode.Value));

            // 各種加密方式 金鑰設定
            var secretKeys = new Dictionary<Nexus.TCBus.ServiceHelper.Encypt.EncryptType, Tuple<string, string>>()
            {
                { Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Aes, new Tuple<string, string>(GSSetting.AesKey, GSSetting.AesIv) },
                { Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Asymmetric, new Tuple<string, string>(GSSetting.RSAKey, string.Empty) },
                { Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm, new Tuple<string, string>(GSSetting.AesGcmKey, string.Empty) },
                { Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AsymmetricRsaOAEP, new Tuple<string, string>(GSSetting.RSAOaepKey, string.Empty) }
            };

            // 建構 GSPBMsg
            var msg = new Nexus.TCBus.ObberaPBMsg
            {
                Header = new Nexus.TCBus.ObberaPBMsg.Types.ObberaPBHeader
                {
                    BL = Nexus.TCBus.ServiceHelper.Verify.VerifyHelper.GetNowMillisecond(),
                    TrackNO = trackno,
                    Account = account,
                    Channel = newChannel,
                    ClientIP = PropertyExtension.LocalIPAddress,
                    Token = token,
                    HL = (byte)encryptType,
                },
                Body = Any.Pack(message),
                BodyEnc = message.ToString()
            };

            string[] strDllFileVersion = BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.strDllFileVersion.Split('.');
            string intVer = strDllFileVersion[1] + strDllFileVersion[2];
            // Login and FutFCMLogin add "ISSVCName" and "Version" later. Those keys differ from
            // "Ver" and "Screen", which matters because a protobuf map rejects a duplicate key on
            // Add.
            msg.Header.KeyValue.Add(new Dictionary<string, string>()
            {
                { "Ver", intVer },
                { "Screen", "ONEAPI" }
            });

            // 依加密方式加密
            // 加密對象需看各加密方式
            if (encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.None)
            {
                // With no encryption only the packed Body travels; clearing BodyEnc makes the
                // receiver take the Body path.
                msg.BodyEnc = String.Empty;
            }
            else
            {
                Tuple<string, string> keyValue;
                // For types missing from secretKeys, keyValue stays null.
                secretKeys.TryGetValue(encryptType, out keyValue);
                string strKeyValue = String.Empty;
                switch (encryptType)
                {
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Aes:
                        // Aes, UniqueAes and Asymmetric encrypt the JSON text in BodyEnc and
                        // replace Body with an empty Any, so the ciphertext is the only payload.
                        // The reply side parses BodyEnc back as JSON.
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptAES256(msg.BodyEnc, keyValue.Item1, keyValue.Item2);
                        msg.BodyEnc = strKeyValue;
                        msg.Body = new Any();
                        break;
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAes:
                        // The key and IV are derived from the token and the BL timestamp text. A
                        // receiver holding the same header values can derive them again, and
                        // messages with different BL values get different keys.
                        var uniqueKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.GetEncryptKeyIv(msg.Header.Token, msg.Header.BL.ToString());
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptAES256(msg.BodyEnc, uniqueKeyValue.Item1, uniqueKeyValue.Item2);
                        msg.BodyEnc = strKeyValue;
                        msg.Body = new Any();
                        break;
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Asymmetric:
                        // RSA encrypts the JSON text with RSAKey; there is no IV, so the tuple's
                        // second item is not read.
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptRSA(msg.BodyEnc, keyValue.Item1);
                        msg.BodyEnc = strKeyValue;
                        msg.Body = new Any();
                        break;
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm:
                        // The GCM and OAEP schemes encrypt the Base64 of the serialized Any, type
                        // URL included, not the JSON. The ciphertext is packed into Body as a
                        // StringValue and BodyEnc is cleared, which is the layout GetBodyModelV2
                        // unpacks.
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptAesGcmToNCT(msg.Body.ToByteString().ToBase64(), keyValue.Item1, string.Empty);
                        msg.Body = Any.Pack(new StringValue
                        {
                            Value = strKeyValue
                        });
                        msg.BodyEnc = String.Empty;
                        break;
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAesGcm:
                        // The key comes from GetEncryptKey over the token and BL with a length
                        // argument of 32. The Base64 format arguments must match those used in the
                        // decrypt call in GetBodyModelV2.
                        var uniqueAesGcmKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.GetEncryptKey(msg.Header.Token, msg.Header.BL, "<KEY_TABLE>", 32);
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptAesGcmToNCT(msg.Body.ToByteString().ToBase64(), uniqueAesGcmKeyValue, string.Empty, "base64", "base64");
                        msg.Body = Any.Pack(new StringValue
                        {
                            Value = strKeyValue
                        });
                        msg.BodyEnc = String.Empty;
                        break;
                    case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AsymmetricRsaOAEP:
                        // OAEP uses RSAOaepKey and takes the Base64 input as "base64".
                        strKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.EncryptRSAOaep(msg.Body.ToByteString().ToBase64(), keyValue.Item1, "base64");
                        msg.Body = Any.Pack(new StringValue
                        {
                            Value = strKeyValue
                        });
                        msg.BodyEnc = String.Empty;
                        break;
                    default:
                        // Any encryption type not covered above stops the send with
                        // NotImplementedException naming the HL value.
                        throw new NotImplementedException($"不支援加密類型:{msg.Header.HL}");
                }
            }

            // 計算並賦予檢查碼
            // checksum 不需要 ClientIp
            msg.Header.Data = Nexus.TCBus.ServiceHelper.Verify.VerifyHelper.CalculateChecksum(msg);
            // The checksum is computed after encryption and after the Ver and Screen entries, so
            // it is taken over the final body fields. KeyValue entries a caller adds after this
            // return come after it.
            return msg;
        }


        /// <summary>
        /// 解密加密訊息並轉為特定型別，若訊息不需要解密則回傳所需形式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static T GetBodyModelV2<T>(Nexus.TCBus.ObberaPBMsg value, int HL) where T : IMessage<T>, new()
        {
            // A missing reply or header yields default(T), which is null for message classes, so
            // callers treat null as "no body".
            if (value == null || value.Header == null)
                return default(T);

            // 各種加解密方式 金鑰設定
            var GSSetting = new GSSettings(BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.EnvMode.Value);
            // This table must stay in step with the one in GetMockObberaPBMsgV2. Both sides pick
            // keys by the same EncryptType and environment mode.
            var secretKeys = new Dictionary<Nexus.TCBus.ServiceHelper.Encypt.EncryptType, Tuple<string, string>>();
            // 各種加解密方式 金鑰設定
            secretKeys.Add(Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Aes, new Tuple<string, string>(GSSetting.AesKey, GSSetting.AesIv));
            secretKeys.Add(Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Asymmetric, new Tuple<string, string>(GSSetting.RSAKey, string.Empty));
            secretKeys.Add(Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm, new Tuple<string, string>(GSSetting.AesGcmKey, string.Empty));
            secretKeys.Add(Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AsymmetricRsaOAEP, new Tuple<string, string>(GSSetting.RSAOaepKey, string.Empty));

            // HL holds the sender's encryption type, so the reply names its own scheme.
            var encryptType = (Nexus.TCBus.ServiceHelper.Encypt.EncryptType)HL;
            string encryptionText = String.Empty;
            StringValue encryptedMessage = new StringValue();

            // 驗證加解方式且取得解密文
            if (encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Aes ||
                encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAes || encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Asymmetric)
            {
                if (string.IsNullOrEmpty(value.BodyEnc))
                    throw new Exception("加密結果字串為空, 無法進行解密");

                encryptionText = value.BodyEnc;
            }
            else if (encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm || encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAesGcm ||
                     encryptType == Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AsymmetricRsaOAEP)
            {
                // These three schemes carry ciphertext as a StringValue packed in Body. If Body
                // holds any other type, the method throws. For None, neither check runs and
                // encryptedMessage stays empty.
                if (!value.Body.TryUnpack<StringValue>(out encryptedMessage))
                    throw new Exception("取得加密結果字串失敗, 無法進行解密");
            }

            // 取金鑰金鑰
            Tuple<string, string> secretKeyValue;
            // UniqueAes and UniqueAesGcm have no table entry, so secretKeyValue is null for them.
            // Their branches derive keys from the reply header instead.
            secretKeys.TryGetValue(encryptType, out secretKeyValue);

            switch (encryptType)
            {
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Aes:
                    // The plain text is written back into the message passed in, so the caller's
                    // ObberaPBMsg is changed. The JSON branch below then reads BodyEnc.
                    value.BodyEnc = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptAES256(encryptionText, secretKeyValue.Item1, secretKeyValue.Item2);
                    break;
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAes:
                    // The key and IV are derived from the reply's own Token and BL. Decryption
                    // therefore depends on those header values being the ones the sender used.
                    var uniqueKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.GetEncryptKeyIv(value.Header.Token, value.Header.BL.ToString());
                    value.BodyEnc = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptAES256(encryptionText, uniqueKeyValue.Item1, uniqueKeyValue.Item2);
                    break;
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.Asymmetric:
                    // After decryption BodyEnc holds JSON, which the tail of the method parses as
                    // T.
                    value.BodyEnc = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptRSA(encryptionText, secretKeyValue.Item1);
                    break;
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm:
                    // The plain text is the Base64 of a serialized Any. It is wrapped in a fresh
                    // StringValue and written back into value.Body, changing the caller's message
                    // as the Aes branch does for BodyEnc.
                    encryptionText = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptAesGcmFromNCT(encryptedMessage.Value, secretKeyValue.Item1);
                    value.Body = Any.Pack(new StringValue
                    {
                        Value = encryptionText
                    });
                    break;
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.UniqueAesGcm:
                    // This mirrors the UniqueAesGcm send: same header inputs, length 32 and
                    // "base64" formats, so both sides derive the same key.
                    var uniqueAesGcmKeyValue = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.GetEncryptKey(value.Header.Token, value.Header.BL, "<KEY_TABLE>", 32);
                    encryptionText = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptAesGcmFromNCT(encryptedMessage.Value, uniqueAesGcmKeyValue, string.Empty, "base64", "base64");
                    value.Body = Any.Pack(new StringValue
                    {
                        Value = encryptionText
                    });
                    break;
                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AsymmetricRsaOAEP:
                    // Decrypts with RSAOaepKey and rewraps the Base64 text as in the GCM branches.
                    encryptionText = Nexus.TCBus.ServiceHelper.Encypt.EncryptHelper.DecryptRSAOaep(encryptedMessage.Value, secretKeyValue.Item1, "base64");
                    value.Body = Any.Pack(new StringValue
                    {
                        Value = encryptionText
                    });
                    break;

                case Nexus.TCBus.ServiceHelper.Encypt.EncryptType.None:
                    // Plain replies are unpacked directly. Google.Protobuf's Any.Unpack throws
                    // when the packed type URL does not match T.
                    return value.Body.Unpack<T>();

                default:
                    // Unknown HL values throw before any parsing.
                    throw new NotImplementedException($"不支援的加密類型:{value.Header.HL}");
            }

            // 解密回傳值為 json 格式
            if (!string.IsNullOrEmpty(value.BodyEnc))
                // 反序列化為 T(物件)
                return new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true)).Parse<T>(value.BodyEnc);
            else
            {
                // 先解為 StringValue(文字格式)，再解ㄧ次成 Any(id+value)，再獲得業務訊息(依照id)
                var biz = ByteString.FromBase64(value.Body.Unpack<StringValue>().Value);
                var any = Any.Parser.ParseFrom(biz);

                // The factory lets a generic T be parsed without a static Parser property.
                var messageParser = new MessageParser<T>(() => new T());

                return messageParser.ParseFrom(any.Value);
            }
        }

        /// <summary>
        /// GSSSetting 金鑰設定
        /// </summary>
        private class GSSettings
        {
            public string AesKey { get; }
            public string AesIv { get; }
            public string RSAKey { get; }
            public string AesGcmKey { get; }
            public string RSAOaepKey { get; }

            /// <summary>
            /// UAT gets its own values and every other mode shares the second set. Both
            /// GetMockObberaPBMsgV2 and GetBodyModelV2 build this per call, so the pair always
            /// agrees for a given mode.
            /// </summary>
            public GSSettings(enumEnvironmentMode mode)
            {
                if (mode == enumEnvironmentMode.UAT)
                {
                    AesKey = "<UAT_AES_KEY>";
                    AesIv = "<UAT_AES_IV>";
                    RSAKey = "<RSAKeyValue><Modulus>rsEvpM8rbegAttijEkfBg8Emh5fmJdw/Eb8wVt/mzw02xhT8yhN4HAyyE+qceh6Ri349lLuFfGFMDXs1lp2t60ktBFvY8g5SZVNBak87tV+5jNih14mPL1bX8HMLaDRcXLjf9DVjkU40sNMRLM9jLVmYR9D8FLAICODQpuNGx/8PpeO9aEyQoLCIdRQTO5vL5mOhf6qSOkg8Xyo2Rria3WJpUL2siYMqo8iMdTo51DzzH/l/RzKqHKSBczYOVLWOW1AS1JfGy/7yEX6YMmVyQ0/FDQNrSY/9K15bSKY0UrHygcSrBS/TzUnkeFwAnwxhWuKSIKJnBv4hZGMtGe+j/Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                    AesGcmKey = "<UAT_AES_KEY>";
                    RSAOaepKey = "<UAT_RSA_PRIVATE_KEY>";
                }
                else
                {
                    AesKey = "<AES_KEY>";
                    AesIv = "<AES_IV>";
                    RSAKey = "<RSA_PRIVATE_KEY>";
                    AesGcmKey = "<AES_KEY>";
                    RSAOaepKey = "<RSA_PRIVATE_KEY>";
                }
            }
        }

        #region 登入相關

        private List<string> ChangeAccount(string Account)
        {
            // The first request for an account computes its parts and stores them; later calls
            // return the same List instance, so callers share it and only read it. Results from a
            // failed split are cached too and returned on every later call.
            return ChangeAccountChange.Execute(x =>
            {
                if (!x.TryGetValue(Account, out var list))
                {
                    list = ChangeAccountCore(Account);
                    x.Add(Account, list);
                }
                return list;
            });
        }
        /// <summary>
        /// Cache from account string to its split parts, held in an EasyLocker so ChangeAccount
        /// reads and fills it inside Execute.
        /// </summary>
        private EasyLocker<Dictionary<string, List<string>>> ChangeAccountChange = new EasyLocker<Dictionary<string, List<string>>>(new Dictionary<string, List<string>>());

        /// <summary>
        /// The first character is always element 0. "S" accounts add a 4-character unit and a
        /// 7-character acno, and other accounts add broker, IB code and acno, giving 3 or 4
        /// elements. When the pattern fails, only element 0 remains.
        /// </summary>
        private List<string> ChangeAccountCore(string Account)
        {
            List<string> res = new List<string>();
            try
            {
                // An empty account makes Substring throw; the catch logs it and the method returns
                // an empty list.
                string strFirst = Account.Substring(0, 1);
                res.Add(strFirst);

                if (strFirst == "S")
                {
                    //帳號分割 Unit=XXXX  Acno=YYYYYYY SubAcno=ZZZZ 
                    string strPattern = @"^.(?<unit>\w{4})(?<acno>\w{7})\w*$";
                    var match = Regex.Match(Account, strPattern, RegexOptions.IgnoreCase);

                    if (match.Success)
                    {
                        string strUnit = match.Groups["unit"].Value;
                        string strAcno = match.Groups["acno"].Value;

                        //增加單位及帳號
                        res.Add(strUnit);
                        res.Add(strAcno);
                    }
                }
                else
                {
                    //帳號分割 Broeker=BROK  Type=Account Acno=BBBBBBB IBcode=AAAAAAA
                    string strPattern = @"^(.)([a-zA-Z0-9]{7})([a-zA-Z0-9]{3})([a-zA-Z0-9]{7})$";
                    var match = Regex.Match(Account, strPattern, RegexOptions.IgnoreCase);

                    if (match.Success)
                    {
                        string strBroker = match.Groups[2].Value;
                        string strIBCode = match.Groups[3].Value;
                        string strAcno = match.Groups[4].Value;

                        res.Add(strBroker);
                        res.Add(strIBCode);
                        res.Add(strAcno);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

            return res;
        }
        #endregion
        #region Header前端驗證

        /// <summary>
        /// 驗證回傳結果
        /// </summary>
        /// <param name="FuncName">使用原生函數名稱</param>
        /// <param name="PbMsg">api回傳值</param>
        /// <returns></returns>
        private bool IsHeaderSuccess(string FuncName, ObberaPBMsg PbMsg)
        {
            // "0000" is the only success code.
            var resCode = PbMsg.Header.SysCode;

            if (resCode == "0000")
                return true;

            // switch (true) tests the when guards top to bottom and takes the first match. "2xxx"
            // logs the session out, "40xx" reports a connection timeout and "41xx" asks the user
            // to retry. Any other code is only logged. For example "2101" triggers LogOut and
            // "4003" the timeout message.
            switch (true)
            {
                //token逾時
                case var _ when resCode.Substring(0, 1) == "2":
                    BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.LogOut();
                    break;
                //連線逾時
                case var _ when resCode.Substring(0, 2) == "40":
                    BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.CallOnResponse(1, 0, "", 0, $"{FuncName} 執行異常，連線逾時請重新登入");
                    break;
                //登入失敗或無交易權限
                case var _ when resCode.Substring(0, 2) == "41":
                    BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.CallOnResponse(1, 0, "", 0, $"{FuncName} 執行異常，請重新執行");
                    break;
                default:
                    break;
            }

            // Every non-success code is logged with the calling function's name before false is
            // returned.
            LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(GrpcClient)}] {FuncName} Msg：" + $"Header.SysCode={resCode}");
            return false;
        }

        #endregion

        #region ObberaAPIService.proto

        /// <summary>
        /// 登入
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="Pass"></param>
        /// <param name="ISName"></param>
        /// <returns></returns>
        public NXLogin.SgnAPILoginYoRP Login(string Account, string Pass, string ISName)
        {
            NXLogin.SgnAPILoginYoRP rpResult = null;
            try
            {
                // Miima carries the password supplied by the caller.
                NXLogin.SgnAPILoginYoRQ rq = new NXLogin.SgnAPILoginYoRQ
                {
                    LoginInfo = new LoginInfoV2()
                    {
                        LoginID = Account,
                        Miima = Pass
                    }
                };

                string trackNo = GetTrackNo();
                // Login always uses AesGcm and an empty token, since no session token exists yet.
                var protomsg = GetMockObberaPBMsgV2(rq, Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm, trackNo, Account, "");
                // These entries are added after GetMockObberaPBMsgV2 has computed the checksum.
                // "Version" holds the full version string, while the "Ver" added earlier holds
                // only two of its parts.
                protomsg.Header.KeyValue.Add(new Dictionary<string, string>() { { "ISSVCName", ISName }, { "Version", BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.strDllFileVersion } });

                CancellationTokenSource cts = new CancellationTokenSource(10000);
                // Any exception here, including cancellation after 10 s, is caught below and
                // logged, and the method returns null.
                var grpcResult = LoginSVCClient.QrySgnAPILoginYo(protomsg, null, null, cts.Token);

                //驗證合法性
                bool bl = IsHeaderSuccess(nameof(Login), grpcResult);

                if (bl)
                {
                    //驗證是否登入成功
                    var Result = GetBodyModelV2<NXLogin.SgnAPILoginYoRP>(grpcResult, grpcResult.Header.HL);
                    if (Result != null)
                    {
                        rpResult = Result;
                        //整理系統內可使用的帳號
                        if (Result.RtnCode == "0001")
                        {
                            LoginAccount = Result.Account;
                            LoginAccountList.Add(Result.Account);

                            NXLogin.HeartBitRQ heartBit = new NXLogin.HeartBitRQ { Type = NXLogin.HeartBitType.Login };
                            heartBit.KeyValue.Add("Account", Result.Account);
                            ShareQryHeartBit(Account, heartBit);

                            //CO 心跳
                            NXLogin.HeartBitRQ heartBit_co = new NXLogin.HeartBitRQ { Type = NXLogin.HeartBitType.Heart };
                            heartBit_co.KeyValue.Add("Account", Result.Account);
                            ShareQryHeartBit(Account, heartBit_co);
                        }

                        // The work-day fetch runs whenever a body was parsed and the list is still
                        // empty, even if RtnCode is not "0001". It uses the returned account and
                        // token.
                        if (WorkDayList == null || !WorkDayList.Any())
                            GetWorkDayList(rpResult.Account, rpResult.Token);
                    }
                }
                LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(GrpcClient)}] Login SendSuccess：{bl}  TrackNo：{trackNo}");
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

            // Null when the header check failed, the body was missing or an exception was caught.
            return rpResult;
        }

        /// <summary>
        /// 期權登入
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="Pass"></param>
        /// <param name="ISName"></param>
        /// <returns></returns>
        public NXLogin.SgnFutFCMLoginRP FutFCMLogin(string Account, string Pass, string ISName)
        {
            NXLogin.SgnFutFCMLoginRP rpResult = null;
            try
            {
                // LoginType 2 is the value this request sends for this login kind; everything else
                // matches Login.
                NXLogin.SgnFutFCMLoginRQ rq = new NXLogin.SgnFutFCMLoginRQ
                {
                    LoginType = 2, //登入複委託
                    LoginInfo = new LoginInfoV2()
                    {
                        LoginID = Account,
                        Miima = Pass
                    }
                };

                string trackNo = GetTrackNo();
                var protomsg = GetMockObberaPBMsgV2(rq, Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm, trackNo, Account, "");
                protomsg.Header.KeyValue.Add(new Dictionary<string, string>() { { "ISSVCName", ISName }, { "Version", BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance.strDllFileVersion } });

                CancellationTokenSource cts = new CancellationTokenSource(10000);
                var grpcResult = LoginSVCClient.QrySgnFutFCMLogin(protomsg, null, null, cts.Token);

                //驗證合法性
                bool bl = IsHeaderSuccess(nameof(FutFCMLogin), grpcResult);

                if (bl)
                {
                    //驗證是否登入成功
                    var Result = GetBodyModelV2<NXLogin.SgnFutFCMLoginRP>(grpcResult, grpcResult.Header.HL);
                    if (Result != null)
                    {
                        // rpResult is set before the account lookup. If Single below throws, the
                        // caught exception still leaves this result to be returned, but without
                        // the account being recorded or heartbeats being queued.
                        rpResult = Result;
                        //整理系統內可使用的帳號
                        if (Result.RtnCode == "0001")
                        {
                            // Single requires exactly one entry whose Account equals the login ID;
                            // zero or several matches throw.
                            var accout = Result.AccountInfoList.Where(a => a.Account == Account).Single().Account;
                            LoginAccount = accout;
                            LoginAccountList.Add(accout);

                            NXLogin.HeartBitRQ heartBit = new NXLogin.HeartBitRQ { Type = NXLogin.HeartBitType.Login };
                            heartBit.KeyValue.Add("Account", accout);
                            ShareQryHeartBit(Account, heartBit);

                            //CO 心跳
                            NXLogin.HeartBitRQ heartBit_co = new NXLogin.HeartBitRQ { Type = NXLogin.HeartBitType.Heart };
                            heartBit_co.KeyValue.Add("Account", accout);
                            ShareQryHeartBit(Account, heartBit_co);
                        }
                    }
                }
                // Unlike Login, this path never fetches the work-day list.
                LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(GrpcClient)}] FutFCMLogin SendSuccess：{bl}  TrackNo：{trackNo}");
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

            return rpResult;
        }


        public void ShareQryHeartBit(string Account, NXLogin.HeartBitRQ requestModel)
        {
            // The tuple is posted to the BufferBlock of LoginSVCClientHandle. This method returns
            // at once and sends nothing itself.
            BusinessLogicLayer.ModuleHandle<JalsaZoTrader.LoginSVCClientHandle>.Instance.BufferBlock.Post((Account, requestModel));
        }
        #endregion
        #region NX_PositionPortfolioSVC.proto
        /// <summary>
        /// 改為使用來源
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="modeType"></param>
        /// <param name="lstSTOStrategy"></param>
        /// <returns></returns>
        private List<StrategyBulkRQ.Types.StrategyRQ> GetStrategyInfo(AcnoDetail detail
                                 , PlainModeType modeType
                                 , IEnumerable<IStrategy> lstSTOStrategy)
        {
            // The account must split into at least three parts. For an "S" account, StruStkAccount
            // joins unit and acno: "S1234ABCDEFG99" gives "1234ABCDEFG".
            List<string> groups = ChangeAccount(detail.Account);
            // One template request is shared by every strategy; each IStrategy builds its own
            // StrategyRQ from it through ToStrategyRQ.
            var sampleRQ = new StrategyBulkRQ.Types.StrategyRQ
            {
                Chnl = eChnl.Api,
                StrLoginID = detail.ID,
                Market = eMarket.Obbera,
                StruStkAccount = groups[1] + groups[2],
                // 始能送單
                MsgType = modeType == PlainModeType.Yes ? eMsgType.Send : eMsgType.Test,
                Lang = eLang.TTw,
            };

            // ToList runs the projection immediately, so strategies are read while the caller
            // still holds them.
            return lstSTOStrategy.Select((st) =>
            {
                return st.ToStrategyRQ(sampleRQ);
            }).ToList();
        }
        #endregion

        #region NXTradeTW/NX_Trade_TW_SVC.proto
        private NXTradeTW.SendFutureSplitYoRQ.Types.Result ToFutureSplitResult(FutSprStore f)
        {

            // Futures accounts need all four parts from ChangeAccount: type, broker, IB code and
            // acno.
            List<string> groups = ChangeAccount(f.FutAccount);

            // The date is built with an unspecified kind, so ToUniversalTime treats it as local
            // midnight. At UTC+8 that becomes 16:00 UTC of the previous day in the Timestamp. Qty
            // is cast to int.
            return new NXTradeTW.SendFutureSplitYoRQ.Types.Result
                  {
                      Identify = 1,
                      FAccount = new FutAccountV2()
                      {
                          Type = groups[0],
                          Broker = groups[1],
                          IBCode = groups[2],
                          Acno = groups[3]
                      },
                      CombinationDate = new DateTime(f.TradeDate.ushtYear, f.TradeDate.bytMon, f.TradeDate.bytDay).ToUniversalTime().ToTimestamp(),
                      SeqNo = f.SeqNo,
                      TRID = f.Trid,
                      Qty = (int)f.Qty
                  };
        }
        #endregion

        /// <summary>
        /// 發送自訂價格組合式訂單
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public Nexus.TCBus.NXTradeTW.SendFutureCombinedYoRP SendFutureCombined(AcnoDetail detail, List<DepositOptimum> lstDepositOptimum, string signature)
        {
            // A null signature is sent as the empty string.
            NXTradeTW.SendFutureCombinedYoRQ rq = new NXTradeTW.SendFutureCombinedYoRQ() { Signature = signature ?? "" };

            //展開Result資訊
            lstDepositOptimum.ForEach((d) =>
            {
                List<string> groups = ChangeAccount(d.FutAccountInfo);
                rq.Result.Add(new NXTradeTW.SendFutureCombinedYoRQ.Types.Result
                {
                    Identify = 1,
                    FAccount = new FutAccountV2()
                    {
                        Type = groups[0],
                        Broker = groups[1],
                        IBCode = groups[2],
                        Acno = groups[3]
                    },
                    //交易口
                    CommodityID1 = d.CommodityID1,
                    CallPut1 = d.CallPut1,
                    SettlementMonth1 = d.SettlementMonth1,
                    StrikePrice1 = (int)(d.StrikePrice1 * 1000),
                    BuySell1 = d.BuySell1,
                    Qty1 = (int)d.Qty,

                    //避險口
                    CommodityID2 = d.CommodityID2,
                    CallPut2 = d.CallPut2,
                    SettlementMonth2 = d.SettlementMonth2,
                    StrikePrice2 = (int)(d.StrikePrice2 * 1000),
                    BuySell2 = d.BuySell2,
                    Qty2 = (int)d.Qty
                });
            });

            // Goes through CallAPI with AesGcm, so a failed header check returns null.
            // Trade_TW_SVCClient is resolved from the current channel at this point.
            return CallAPI<SendFutureCombinedYoRP>(rq, detail.Account, detail.Token, Trade_TW_SVCClient.SendFutureCombinedYo, Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm);
        }

        /// <summary>
        /// 證券下單
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<TW_StkOrderYo_RP> TW_StkOrderYo(StockOrderRequestModel param)
        {
            // Null plain text or signature are sent as empty strings.
            TW_StkOrderYo_RQ rq = new TW_StkOrderYo_RQ() { PlainText = param.PlainText ?? "", Signature = param.Signature ?? "" };
            AcnoDetail detail = param.Detail;
            List<StrategyBulkRQ.Types.StrategyRQ> lstStrategyRQ = null;
            List<StrategyBulkQRY.Types.Strategy> lstStrategyQry = null;
            // The whole build-and-send runs as a lambda passed to SWEvents.SWEvents.LockObject
            // with detail. Its returned value is cast back to the response type.
            var rp = (TW_StkOrderYo_RP)SWEvents.SWEvents.LockObject(detail, (detail) =>
            {
                var strategyList = param.Data;
                // Only strategies with IsForced false go into the strategy bulk request. Every
                // strategy, forced or not, plus FStockOrder becomes an order Result below.
                lstStrategyRQ = GetStrategyInfo(detail, param.PlainMode, strategyList.Where((st) =>
                {
                    return st.IsForced == false;
                }));
                // The query form of the same strategies is what goes into the report.
                lstStrategyQry = lstStrategyRQ.ToQryStrategyRQ();

                //展開Result資訊
                strategyList.Cast<IOrder>().Concat(param.FStockOrder).ToList().ForEach((s) =>
                {
                    // The stock account is read as an "S" layout: Unit is part 1 and Acno part 2.
                    // SubAcno, Kind and Miima come from detail, not from the account string. Price
                    // is scaled by 10000 with PriceDecimal 4, so 23.5 is sent as 235000.
                    List<string> groups = ChangeAccount(s.Account);
                    rq.Result.Add(new TW_StkOrderYo_RQ.Types.Result
                    {
                        Identify = 1,
                        StkAccount = new StkAccountV2()
                        {
                            Type = groups[0],
                            Unit = groups[1],
                            Acno = groups[2],
                            SubAcno = detail.SubAccount,
                            Kind = detail.SecuritiesCompanyIsHasSubbranch == "Y" ? "EC" : "EA",
                            Miima = detail.ECToken
                        },
                        APCode = (int)s.APCode,
                        TradeKind = (int)s.TradeKind,
                        OrderType = s.OrderType,
                        StkCode = s.StkCode,
                        PriceFlag = s.PriceFlag,
                        Price = (long)(s.Price * 10000),
                        PriceDecimal = 4,
                        OrderQty = s.OrderQty,
                        BuySell = s.BuySell,
                        TradeDate = DateTime.Now.ToUniversalTime().ToTimestamp(),
                        Channel = Channel,
                        TimeInForce = s.Time_in_force,
                        OrderNo = s.OrderNo,
                        BasketNo = s.BasketNo,
                    });
                });

                // The strategy list is sent first; rq and that response are handed together to the
                // report that is routed by PlainMode, then rq itself is sent.
                StrategyBulkRP response = Trade_TW_SVCClient.StrategyBulk(new StrategyBulkRQ() { Orders = { lstStrategyRQ } });
                IReportData rData = SubFunctionHandle.Instance.Get_ReturnModel(null, detail, param, lstStrategyQry, new StockOrderDataModel() { TW_StkOrderYo_RQ = rq, TW_StkOrderYo_RP = response });
                SubFunctionHandle.Instance.Send_OrderMessage(SubFunctionHandle.Instance.GetRouteName(enumProcessName.PlainEmail, param.PlainMode), rData);
                // A failed header check makes CallAPI return null, which becomes a null list
                // below.
                return CallAPI<TW_StkOrderYo_RP>(rq, detail.Account, detail.Token, Trade_TW_SVCClient.TWStkOrderYo, Nexus.TCBus.ServiceHelper.Encypt.EncryptType.AesGcm);
            });

            // Wraps the single response in a list.
            return rp == null ? null : new List<TW_StkOrderYo_RP> { rp };
        }

        /// <summary>
        /// 期權下單
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<Nexus.TCBus.NXTradeTW.TW_FutureOrderYo_RP> TWFutureOrderYo(FutureOrderRequestModel param)
        {
            // Null plain text or signature are sent as empty strings.
            NXTradeTW.TWFutureOrderYoRQ rq = new NXTradeTW.TWFutureOrderYoRQ() { PlainText = param.PlainText ?? "", Signature = param.Signature ?? "" };

            AcnoDetail detail = param.Detail;
            List<StrategyBulkRQ.Types.StrategyRQ> lstStrategyRQ = null;
            List<StrategyBulkQRY.Types.Strategy> lstStrategyQry = null;
            var rp = (TWFutureOrderYoRP)SWEvents.SWEvents.LockObject(detail, (detail) =>
            {
                var strategyList = param.Data;
                lstStrategyRQ = GetStrategyInfo(detail, param.PlainMode, strategyList.Where((st) =>
                {
                    return st.IsForced == false;
                }));
                lstStrategyQry = lstStrategyRQ.ToQryStrategyRQ();

                //展開Result資訊
                strategyList.Cast<IOrder>().Concat(param.FFutureOrder).ToList().ForEach((f) =>
                {
                    List<string> groups = ChangeAccount(f.Account);
                    rq.Result.Add(new NXTradeTW.TWFutureOrderYoRQ.Types.Result
                    {
                        Identify = 1,
                        FAccount = new FutAccountV2()
                        {
                            Type = groups[0],
                            Broker = groups[1],
                            IBCode = groups[2],
                            Acno = groups[3]
                        },
                        FunctionCode = (int)f.FunctionCode,
                        CommodityID1 = f.CommodityID1,
                        CallPut1 = f.CallPut1,
                        SettlementMonth1 = f.SettlementMonth1,
                        StrikePrice1 = (int)(f.StrikePrice1 * 1000),
                        OrderPrice1 = (int)(f.Price * 10000),
                        OrderQty1 = (int)f.OrderQty1,
                        BuySell1 = f.BuySell1,
                        CommodityID2 = f.CommodityID2,
                        CallPut2 = f.CallPut2,
                        SettlementMonth2 = f.SettlementMonth2,
                        StrikePrice2 = (int)(f.StrikePrice2 * 1000),
                        OrderQty2 = (int)f.OrderQty2,
                        BuySell2 = f.BuySell2,
                        OpenOffsetKind = f.OpenOffsetKind,
                        DayTradeID = f.DayTradeID,
                        OrderType = f.OrderType,
                        OrderCond = f.OrderCond,
                        SellerNo = (int)f.SellerNo,
                        OrderNo = f.OrderNo,
                        TradeDate = DateTime.Now.ToUniversalTime().ToTimestamp(),
                        BasketNo = f.BasketNo,
                        Channel = Channel,
                        Session = f.Session,
                    });
                });

                // Here rq is passed straight to the stub rather than through CallAPI. The call is
                // made without the ObberaPBMsg envelope, encryption, the SysCode check or the 10 s
                // token. No StrategyBulk call is made; lstStrategyQry appears only in the report.
                TWFutureOrderYoRP response = Trade_TW_SVCClient.TWFutureOrderYo(rq);
                IReportData rData = SubFunctionHandle.Instance.Get_ReturnModel(null, detail, param, lstStrategyQry, new FutureOrderDataModel() { TWFutureOrderYoRQ = rq, TWFutureOrderYoRP = response });
                SubFunctionHandle.Instance.Send_OrderMessage(SubFunctionHandle.Instance.GetRouteName(enumProcessName.PlainEmail, param.PlainMode), rData);
                return response;
            });

            // Returns the response's Result entries as a new list, or null when there is no
            // response.
            return rp?.Result.ToList();
        }

        #region BufferBlock

        /// <summary>
        /// Serialization wrapper holding the list of Block records.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class BlockResponse
        {
            [System.Runtime.Serialization.DataMember]
            public List<Block> BlockList { get; set; } = new List<Block>();
        }

        [System.Runtime.Serialization.DataContract]
        public class Block
        {
            public Block()
            {

            }
            [System.Runtime.Serialization.DataMember]
            public List<CounterData> Counters { get; set; } = new List<CounterData>();
            [System.Runtime.Serialization.DataMember]
            public string BlockUntil { get; set; }
            /// <summary>
            /// Not serialized, so BlockUntil text is the only stored form. The getter parses that
            /// text and converts it to a UTC instant, then to local time; text that fails to parse
            /// gives DateTime's default value. The setter writes UTC in ISO form with milliseconds
            /// and a trailing "Z".
            /// </summary>
            [System.Runtime.Serialization.IgnoreDataMember]
            public DateTime BlockUntilDatetime
            {
                get
                {
                    if(DateTime.TryParse(BlockUntil , out var dateTime))
                    {
                        return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(), TimeZoneInfo.Local);
                    }

                    return new DateTime();
                }
                set
                {
                    BlockUntil = value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                }
            }
            [System.Runtime.Serialization.DataMember]
            public string ClientId { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Type { get; set; }

            [System.Runtime.Serialization.DataMember]
            public int Limit { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int PeriodSec { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Reason { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string RuleName { get; set; }
        }

        /// <summary>
        /// A named counter with its value and trigger flag, serialized inside Block.Counters.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class CounterData
        {
            public CounterData()
            {
            }
            [System.Runtime.Serialization.DataMember]
            public string CacheKey { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int CacheValue { get; set; }
            [System.Runtime.Serialization.DataMember]
            public bool IsTrigger { get; set; }
        }


        // 工具類別：取得本機 IP（優先對外/具預設路由的介面）
        private static class IpUtils
        {
            /// <summary>
            /// 取得本機 IP（優先有預設閘道、正在運作的網介面）
            /// </summary>
            /// <param name="preferIPv4">true = 先 IPv4；false = 先 IPv6</param>
            public static string GetLocalIp(bool preferIPv4 = true)
            {
                // Only interfaces that are up and are not loopback, tunnel or unknown type are
                // considered.
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Unknown)
                    .ToList();

                // 若沒有介面，就回退到 loopback
                if (candidates.Count == 0)
                    return preferIPv4 ? IPAddress.Loopback.ToString() : IPAddress.IPv6Loopback.ToString();

                // 給介面打分數：有預設閘道 > 沒有，有 DNS > 沒有
                foreach (var nic in candidates.OrderByDescending(nic =>
                         {
                             var p = nic.GetIPProperties();
                             bool hasGateway = p.GatewayAddresses?.Any(gw => gw != null && gw.Address != null && !IPAddress.IsLoopback(gw.Address)) == true;
                             bool hasDns = p.DnsAddresses?.Any(dns => dns.AddressFamily == AddressFamily.InterNetwork) == true; // 只是啟發式
                             // Scores are 10 for a non-loopback gateway plus 2 for an IPv4 DNS
                             // server, giving a maximum of 12. OrderByDescending is stable, so
                             // interfaces with equal scores keep their system order.
                             return (hasGateway ? 10 : 0) + (hasDns ? 2 : 0);
                         }))
                {
                    var p = nic.GetIPProperties();
                    var addrs = p.UnicastAddresses?.Select(ua => ua.Address).ToList();
                    // Interfaces without unicast addresses are skipped rather than ending the
                    // search.
                    if (addrs == null || addrs.Count == 0) continue;

                    // 先選 IPv4，若沒有再找 IPv6
                    IPAddress? chosen = preferIPv4
                        ? ChooseAddress(addrs, AddressFamily.InterNetwork) ?? ChooseAddress(addrs, AddressFamily.InterNetworkV6)
                        : ChooseAddress(addrs, AddressFamily.InterNetworkV6) ?? ChooseAddress(addrs, AddressFamily.InterNetwork);

                    // The first interface, in score order, that yields an address of either family
                    // wins. A high-scoring interface with only the less preferred family beats a
                    // lower one with the preferred family.
                    if (chosen != null)
                        return chosen.ToString(); // 直接回傳該介面的本機 IP
                }

                // 最後備援：連 loopback 都回
                return preferIPv4 ? IPAddress.Loopback.ToString() : IPAddress.IPv6Loopback.ToString();
            }

            /// <summary>
            /// Returns the first address of the family that is not loopback. For IPv4 it skips
            /// 169.254.x.x; for IPv6 it skips link-local, multicast and Teredo. Null means no
            /// address qualified.
            /// </summary>
            private static IPAddress? ChooseAddress(IEnumerable<IPAddress> addrs, AddressFamily family)
            {
                foreach (var ip in addrs)
                {
                    if (ip.AddressFamily != family) continue;
                    if (IPAddress.IsLoopback(ip)) continue;

                    if (family == AddressFamily.InterNetwork)
                    {
                        // 避開 APIPA 169.254.0.0/16
                        var b = ip.GetAddressBytes();
                        if (b.Length == 4 && b[0] == 169 && b[1] == 254) continue;
                        return ip;
                    }
                    else // IPv6
                    {
                        // IPv6 排除 link-local/multicast/teredo
                        if (!ip.IsIPv6LinkLocal && !ip.IsIPv6Multicast && !ip.IsIPv6Teredo)
                            return ip;
                    }
                }
                return null;
            }
        }

        public class HeartBitResponseHandler
        {
            /// <summary>
            /// Called once per received message; while it is null, messages are read and dropped.
            /// </summary>
            public Func<ObberaPBMsg, Task> OnResponseReceived { get; set; }

            /// <summary>
            /// Reads until the server ends the stream or the token is cancelled. Each callback is
            /// awaited before the next read, so a slow handler delays the following message. Any
            /// exception, including cancellation, is logged and the task then completes without
            /// rethrowing.
            /// </summary>
            public async Task StartAsync(AsyncDuplexStreamingCall<ObberaPBMsg, ObberaPBMsg> call, CancellationToken token)
            {
                try
                {
                    // 持續循環等待接收從伺服器端來的訊息
                    await foreach (var response in call.ResponseStream.ReadAllAsync(token))
                    {
                        if (OnResponseReceived != null)
                            await OnResponseReceived(response);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogException();
                }
            }
        }
        #endregion
    }
}
