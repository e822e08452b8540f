/*
 * Runs the heartbeat stream and startup sequence for JalsaZoTrader. LoginSVCClientHandle follows
 * the login service's current host. On each change it cancels the previous loop and starts a new
 * one that opens a duplex QryHeartBit stream, writes queued requests from BufferBlock to it, and
 * dispatches replies by HeartBitType. After each stream ends, the loop waits 30 seconds and opens
 * a new one. gu.StartAsync runs the version check and, when alt returns false, sets the
 * environment, registers and runs a GrpcClient, and releases 允許連線. ResponseRecive passes items
 * from ResponseBuffer to the OnResponse event.
 */
using Nexus.TCBus;
using Nexus.TCBus.NXLogin;
using static Nexus.TCBus.NXLogin.NX_LoginSVC;
using Nexus.TCBus.ServiceHelper.Encypt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using BusinessLogicLayer;
using Grpc.Core;
using GrpcConnects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using JalsaZo.Extension;

namespace SolviMex
{
	public partial class JalsaZoTrader : IModule
	{
		/// <summary>
		/// Keys are JalsaZoTrader method names and values are the matching service RPC names, as
		/// used by GrpcClient (for example GetRealReport maps to QryRRRealReportYo). The dictionary
		/// is static and shared by all instances.
		/// </summary>
		static ConcurrentDictionary<string, string> FuncToGS_Dis = new ConcurrentDictionary<string, string>(new Dictionary<string, string>
		{
			{ "Login", "QrySgnAPILoginYo" },
			{ "FutFCMLogin", "QrySgnFutFCMLogin" },
			{ "GetRealReportMerge", "QryRRRealReportMergeYo" },
			{ "GetRealReport", "QryRRRealReportYo" },
			{ "GetOrderTradeReport", "QryRptOrderTradeReportGroupYo" },
			{ "GetStoreSummary", "QryStoStoreSummaryGroupYo" },
			{ "GetFutStoreSummary", "QryFutStoreSummaryYo" },
			{ "GetOVFutStoreSummary", "QryOVFutStoreSummaryYo" },
			{ "GetFutInterestStore", "QryFutInterestYo" },
			{ "SendStockOrder", "TWStkOrderYo" },
			{ "SendFutureOrder", "TWFutureOrderYo" },
			{ "SendOVFutureOrder", "OVFutureOrderYo" },
			{ "GetWatchListAll", "QryWatchListAllYo" },
			{ "GetFutDepositOptimum", "QryFutDepositOptimumYo" },
			{ "SendFutureCombined", "SendFutureCombinedYo" },
			{ "GetFutSprStore", "QryFutSprStoreYo" },
			{ "SendFutureApart", "SendFutureSplitYo" },
			{ "GetStkClassifyPrice", "QryClassifyPriceListYo" },
			{ "GetStkTransactionOutlay", "QryPriStkTransactionOutlayYo" },
			{ "GetHisRealizedGainLoss", "QryHisRealizedGainLossYo" },
			{ "GetUnrealizedGainLossDetail", "QryStoUnrealizedGainLossDetailYo" },
			{ "GetBankBalance", "QryPriCustomerBankBalanceYo" },
			{ "GetStkTickDetail", "QryStkTickDetailYo" },
			{ "GetKLine", "QryKLineYo" },
			{ "GetStockInformation", "QryStockInfoYo" },
			{ "GetUnrealizedGainLoss", "QryStoUnrealizedGainLossYo" },
			{ "GetStkHistoryReportReversal", "QryHisStkHistoryReportReversalYo" },
			{ "GetUserPermission", "GetUserPermission" },
			{ "SendAlgoCOOdrStrategy", "SendAlgoCOOdrStrategy" },
			{ "GetConditionStrategy", "GetConditionStrategy" },
			{ "GetHisConditionStrategy", "GetHisConditionStrategy" },
			{ "DeleteAlgoCOOdrStrategy", "DeleteAlgoCOOdrStrategy" }
		});
		/// <summary>
		/// These TaskCompletionSources run continuations asynchronously, so code awaiting 允許連線 does
		/// not run inline on the thread that calls TrySetResult in StartAsync.
		/// </summary>
		private class ConnectTask
		{
			public TaskCompletionSource 允許連線 = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

			public TaskCompletionSource 連線完成 = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

			public CancellationTokenSource 取消連線 = new CancellationTokenSource();
		}
		public class LoginSVCClientHandle : IModule
		{
			/// <summary>
			/// This queue holds outgoing heartbeat requests, each tagged with an IP. Only the
			/// writer task of the current stream takes items out. Items queued while no stream is
			/// open stay in the queue until the next stream reads them.
			/// </summary>
			internal BufferBlock<(string, HeartBitRQ)> BufferBlock = new BufferBlock<(string, HeartBitRQ)>();

			/// <summary>
			/// This is the last host handled by actionBlock. A repeated post of the same host is
			/// ignored.
			/// </summary>
			private ChannelSetting.HostSetting Current;

			public void Ini(IConfiguration configuration)
			{
			}

			public LoginSVCClientHandle(ChannelSetting.ChannelHandle s)
			{
				// The constructor registers this handle as the module instance before any stream
				// work starts.
				LogicHandle.RegisterModule<LoginSVCClientHandle>(() => this, RegisterMode.NullRegister);

				CancellationTokenSource token = new CancellationTokenSource();
				EasyActionBlock<ChannelSetting.HostSetting> actionBlock = new EasyActionBlock<ChannelSetting.HostSetting>(async current =>
				{
					try
					{
						$"actionBlock：current {current?.GetHashCode() ?? 0}".Log(LogLevel.Information);
						if (Current != current)
						{
							Current = current;

							// Cancelling the old source stops the previous reconnect loop and its
							// writer after their current step. The old loop watches only its own
							// captured source, not the replacement.
							token.Cancel();
							token = new CancellationTokenSource();
							if (current != null)
							{
								// The source is captured per host, because token is replaced on
								// every change while this loop must keep watching the source it
								// started with.
								var localToken = token;
								_ = Task.Run(async () =>
								{
									while (!localToken.IsCancellationRequested)
									{
										// This linked per-stream token is cancelled after the
										// response handler ends, which stops the writer task. A
										// host change also cancels it through localToken.
										var currentToken = CancellationTokenSource.CreateLinkedTokenSource(localToken.Token);

										// A new client and duplex call are created for every round
										// on the same host channel.
										NX_LoginSVCClient Client = new NX_LoginSVCClient(current.Channel);

										using AsyncDuplexStreamingCall<ObberaPBMsg, ObberaPBMsg> duplex = Client.QryHeartBit();

										_ = Task.Run(async () =>
										{
											try
											{
												while (!currentToken.IsCancellationRequested)
												{
													try
													{
														(string ip, HeartBitRQ requestModel) = await BufferBlock.ReceiveAsync(currentToken.Token);
														
														// Every written message gets a fresh track number
														// and is built without encryption.
														string track_no = GrpcClient.GetTrackNo("");
														ObberaPBMsg obberaPBMsg = GrpcClientEx.GetMockObberaPBMsgV2(requestModel,
															EncryptType.NONE, track_no, ip, "");
														await duplex.RequestStream.WriteAsync(obberaPBMsg);
														$"LoginSVCClient : TrackNo[{track_no}] [{requestModel.Type}]".Log(LogLevel.Information);
													}
													catch (Exception e)
													{
														// Write errors are logged and the loop goes on to
														// the next item. Cancelling ReceiveAsync throws into
														// this catch, and then the while condition ends the
														// loop.
														e.LogException($"[{current.GetHashCode()}]");
													}
												}
											}
											catch (Exception e)
											{
												e.LogException("");
											}
										});

										var task = new GrpcClient.HeartBitResponseHandler
										{
											OnResponseReceived = async responsePBMsg =>
											{
												// The reply body is decoded with the HL value from
												// the message header.
												Nexus.TCBus.NXLogin.HeartBitRP heartBitRP = GrpcClientEx.GetBodyModelV2<Nexus.TCBus.NXLogin.HeartBitRP>(responsePBMsg, responsePBMsg.Header.HL);

												switch (heartBitRP.Type)
												{
													case HeartBitType.JustActive:
														// When the Account key is missing, Accid is null and
														// the log line has no account.
														heartBitRP.KeyValue.TryGetValue("Account", out string Accid);
														LogHandle.WriteTxtLog(enumLogType.ALL,
															"[LoginSVCClientHandle] Get HeartBeat Msg： HeartBitTime=" + DateTime.Now.ToString("HH:mm:ss.fff"),
															Accid);

														break;

													case HeartBitType.ForceLogout:
														heartBitRP.KeyValue.TryGetValue("Account", out string accountID);
														("Get Login Msg：" + accountID)
															.Log(LogLevel.Information);

														break;

													case HeartBitType.GetBlockStatus:
														{
															// Value holds JSON for BlockResponse. It is turned
															// into UTF-16 bytes for DataContractJsonSerializer,
															// and an empty or blank value is skipped.
															if (heartBitRP.KeyValue.TryGetValue("Value", out string value) &&
																!string.IsNullOrWhiteSpace(value))
															{
																GrpcClient.BlockResponse blockResponse = new GrpcClient.BlockResponse();
																using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(value)))
																{
																	var serializer = new DataContractJsonSerializer(typeof(GrpcClient.BlockResponse));
																	blockResponse = (GrpcClient.BlockResponse)serializer.ReadObject(stream);
																}

																blockResponse.BlockList.ForEach(b =>
																{
																	// Each block is stored by ClientId and replaces any
																	// older entry for the same client. GrpcClient.Run
																	// removes it after BlockUntilDatetime has passed.
																	ModuleHandle<GrpcClient>.Instance.AccountBlockData.Execute(dic => dic[b.ClientId] = b);
																	("Get BlockList Msg：" + b.ClientId + " " + b.Type.ToString())
																		.Log(LogLevel.Information);
																});
															}
														}
														break;

													case HeartBitType.CallOnResponse:
														heartBitRP.KeyValue.TryGetValue("payload", out string payload);
														// The payload key is handed to WaitForHeartBitRP
														// together with the whole reply, so the payload
														// identifies which waiting request receives it.
														ModuleHandle<JalsaZoTrader>.Instance.WaitForHeartBitRP.Receive(payload, heartBitRP);
														break;

													case HeartBitType.LiftUp:
														heartBitRP.KeyValue.TryGetValue("Account", out string Acc);
														("Get BanList Msg：" + Acc)
															.Log(LogLevel.Information);
														// The user gets a callback with code 14 first.
														// LogOut then clears every logged-in account, not
														// only Acc.
														ModuleHandle<JalsaZoTrader>.Instance.CallOnResponse(1, 14, "", 0, Acc + " 因短時間內多次超過使用限制，已暫時停止您的API使用，欲繼續使用，請聯繫營業員解鎖，謝謝");
														ModuleHandle<JalsaZoTrader>.Instance.LogOut();
														break;
												}

												await Task.CompletedTask;
											}
										}.StartAsync(duplex, currentToken.Token);

										// After the response handler has started, each logged-in
										// account gets a ForceLogout heartbeat request keyed by
										// Account, passed to ShareQryHeartBit. A null account list
										// means no requests are sent.
										var accounts = ModuleHandle<GrpcClient>.NullableInstance?.LoginAccountList;
										foreach (var account in accounts ?? [])
										{
											var heartBitRQ = new HeartBitRQ
											{
												Type = HeartBitType.ForceLogout
											};
											heartBitRQ.KeyValue.Add("Account", account);
											JalsaZoTrader.grpcClient.ShareQryHeartBit(account, heartBitRQ);
										}

										// This waits until the response handler finishes. Only
										// then is the linked token cancelled, which ends the
										// writer task for this stream.
										await task;
										currentToken.SafeDispose(() => currentToken.Cancel());

										// The 30-second pause is not tied to any token, so after a
										// host change the old loop can still sit here before it
										// notices cancellation.
										await Task.Delay(30_000);
									}
								});
							}
						}
					}
					catch (Exception e)
					{
						e.LogException();
					}
				}, 1);

				// Every later host change is posted to actionBlock.
				s.Switch.OnCurrentChanged += current =>
				{
					$"新的實例[{current?.GetHashCode() ?? 0}]".Log(LogLevel.Information);
					actionBlock.Post(current);
				};

				_ = Task.Run(async () =>
				{
					// The first current host is read once here. Later ones arrive through
					// OnCurrentChanged.
					var current = await s.Switch.CurrentAsync.ReceiveAsync();
					$"actionBlock POST：current {current?.GetHashCode() ?? 0}".Log(LogLevel.Information);
					actionBlock.Post(current);
				});
			}
		}
		internal static async Task<bool> 已連到任何服務()
		{
			// The seven channels' GetCurrent calls are awaited together, and a null result means
			// that channel has no host.
			var channels = await Task.WhenAll(_所有頻道().Select(async x => await GrpcConnects.ChannelSetting.GetChannelSetting(x).GetCurrent()));
			return !channels.Any(x => x == null);

			IEnumerable<string> _所有頻道()
			{
				yield return "NX_PositionPortfolioSVCClient";
				yield return "NX_Trade_TW_SVCClient";
				yield return "NX_StockInfoSVCClient";
				yield return "NX_StockScreeningSVCClient";
				yield return "NX_LoginSVCClient";
				yield return "NX_AlgoCOSVCClient";
				yield return "NX_UserProfileSVCClient";
			}
		}

		/// <summary>
		/// The key is the quote's MarketType and StockCode joined by "|". The type argument does
		/// not change the result.
		/// </summary>
		internal static string GetWatchListManagerKey<T>(QuoteBasic quote) where T : QuoteBasic => $"{quote.MarketType}|{quote.StockCode}";

		private static List<string> ISSVCNameList = new List<string>();
		private async Task ResponseRecive()
		{
			while (true)
			{
				try
				{
					// The loop never exits. A throwing OnResponse handler is logged, and delivery
					// continues with the next buffered item.
					var (intMark, dwIndex, strIndex, objHandle, objValue) = await ResponseBuffer.ReceiveAsync();
					OnResponse?.Invoke(intMark, dwIndex, strIndex, objHandle, objValue);
				}
				catch (Exception e)
				{
					e.LogException();
				}
			}
		}
		private sealed partial class gu
		{
			public JalsaZoTrader doit;
			public enumEnvironmentMode Mode;

			internal async Task StartAsync()
			{
				// Message boxes are shown only when "ObberaOne.VersionControl" is absent from the
				// current directory.
				var bShowMsgBox = File.Exists(Path.Combine(Environment.CurrentDirectory, "ObberaOne.VersionControl")) == false;

				// 由外部方法處理訊息框邏輯
				var ok = await alt(bShowMsgBox);

				// ShowPostA runs whether or not the connection succeeded.
				doit.ShowPostA(bShowMsgBox);

				if (!ok)
				{
					#region 這裡是關閉或開啟重連的地方

					// UAT maps to DEBUG and PROD to PROD. Every other mode maps to BETA.
					switch (Mode)
					{
						case enumEnvironmentMode.UAT:
							ChannelSetting.Environment = ChannelSetting.Env.DEBUG;
							break;

						case enumEnvironmentMode.PROD:
							ChannelSetting.Environment = ChannelSetting.Env.PROD;
							break;

						default:
							ChannelSetting.Environment = ChannelSetting.Env.BETA;
							break;
					}
					ChannelSetting.Merge(); //多env的時候使用

					var grpcClient = new GrpcClient();
					// Run starts even if another GrpcClient was already registered. In that case
					// Run's loop condition fails at once, because the registered instance is not
					// this one.
					LogicHandle.RegisterModule<GrpcClient>(() => grpcClient, RegisterMode.NullRegister);
					_ = Task.Run(() => grpcClient.Run());

					// The channel check is started but not awaited, and its result is dropped.
					_ = 已連到任何服務();
					// TrySetResult is used so that a second release does not throw.
					doit.ReOpenQuoteServer.Execute(x => x.允許連線.TrySetResult());//實際註冊

					#endregion 這裡是關閉或開啟重連的地方
				}
			}
		}
	}
}
