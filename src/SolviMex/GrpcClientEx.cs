/*
 * Extension wrappers that let protobuf messages and ObberaPBMsg values call GrpcClient's V2
 * message-building and body-reading helpers directly.
 */
using System;
using Google.Protobuf;
using Nexus.TCBus;
using Nexus.TCBus.ServiceHelper.Encypt;

namespace SolviMex;

internal static class GrpcClientEx
{
  /// <summary>
  /// Always passes an empty string as GrpcClient's final argument.
  /// </summary>
  internal static ObberaPBMsg GetMockObberaPBMsgV2(this IMessage message, EncryptType encryptType, string trackno, string account, string token)
    => GrpcClient.GetMockObberaPBMsgV2(message, encryptType, trackno, account, token, "");

  internal static T GetBodyModelV2<T>(this ObberaPBMsg value, int HL) where T : IMessage<T>, new()
    => GrpcClient.GetBodyModelV2<T>(value, HL);
}
